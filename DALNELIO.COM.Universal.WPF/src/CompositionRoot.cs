/*
 * Builds the shared services once and registers them with ServiceLocator; the single
 * DataStorageService instance is handed to the template and settings services, so all three work
 * on the same storage object.
 */
using DALNELIO.COM.Universal.Services;
using Lanrelia.Infrastructure;
using Lanrelia.UI.WPF;

namespace DALNELIO.COM.Universal.WPF
{
    public static class CompositionRoot
    {
        public static void Initialize()
        {
            DataStorageService dataStorage = new DataStorageService();

            ServiceLocator.Register(dataStorage);
            ServiceLocator.Register(new DialogService());
            ServiceLocator.Register(new ActiveTemplateService(dataStorage));
            ServiceLocator.Register(new SettingsService(dataStorage));
        }
    }
}
