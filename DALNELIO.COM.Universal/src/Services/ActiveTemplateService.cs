/*
 * Tracks which template is active and stores it through the storage service. Switching templates
 * writes the outgoing one, then the incoming one, and only then raises ActiveTemplateChanged, so
 * listeners see a template that is already stored.
 */
using DALNELIO.COM.Universal.Models;
using Lanrelia.IO.Embedded.Protocols;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALNELIO.COM.Universal.Services
{
    public class ActiveTemplateService
    {
        public event EventHandler ActiveTemplateChanged;

        private Template activeTemplate;
        private readonly DataStorageService dataStorageService;

        public ActiveTemplateService(DataStorageService dataStorageService)
        {
            this.dataStorageService = dataStorageService;
        }

        public Template ActiveTemplate
        {
            get => activeTemplate;
            set
            {
                // Compares references, so assigning the same template again neither saves nor
                // raises the event. Assigning null saves the old template and still raises the
                // event.
                if (activeTemplate != value)
                {
                    if(activeTemplate != null)
                    {
                        SaveActiveTemplate();
                    }

                    activeTemplate = value;
                    SaveActiveTemplate();

                    this.ActiveTemplateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }


        public IEnumerable<string> GetAllUsedPortsForProtocol(ProtocolType protocolType)
        {
            // ActiveTemplate is read at call time, but the filter runs when the result is
            // enumerated. Ports are not deduplicated, so two devices on one port yield it twice.
            return this.ActiveTemplate.Devices.Where(x => x.Protocol == protocolType).Select(x => x.SerialPortSettings.Port);
        }

        public void SaveActiveTemplate()
        {
            if (ActiveTemplate != null)
            {
                dataStorageService.StoreTemplate(ActiveTemplate);
            }
        }

        public void SaveAsNewTemplate(string name)
        {
            var newTemplate = new Template(name);
            // The new template holds the same Device objects as the old one, so editing a device
            // through either template changes both.
            newTemplate.Devices.AddRange(activeTemplate.Devices);
            ActiveTemplate = newTemplate;

            SaveActiveTemplate();
        }
    }
}
