/*
 * Picks the DataTemplate for a data-source item: MemorySourceViewModel items get DeletableTemplate
 * and every other item, including null, gets FixedTemplate; both templates are null until their
 * properties are assigned.
 */
using DALNELIO.COM.Universal.WPF.UI.Data;
using System.Windows;
using System.Windows.Controls;

namespace DALNELIO.COM.Universal.WPF
{
    public class TemplateSelector : DataTemplateSelector
    {
        public DataTemplate FixedTemplate { get; set; }
        public DataTemplate DeletableTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is MemorySourceViewModel)
            {
                return DeletableTemplate;
            }

            return FixedTemplate;
        }
    }
}
