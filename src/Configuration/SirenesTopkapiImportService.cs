/*
 * Refreshes an existing SireneStation during a configuration update. Update keeps the given
 * context in a property, picks the station whose Id equals the target id from the context's
 * entities, reports a loading message and hands the same station back to UpdateEntity. The file
 * content is not read, and failures from reporting or updating reach the caller as
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FendaVia.Influx;
using FendaVia.Influx.Configuration;
using FendaVia.Em2s;

namespace FendaVia.Influx.Sirenes.Configuration
{
    public class SirenesTopkapiImportService : IConfigurationImport
    {
        public SirenesTopkapiImportService ()
        {
        }

        public SireneStation TopkapiSireneStation { get; set; }


        IConfigurationImportContext Context { get; set; }

        public void Import(IConfigurationImportContext context, byte[] fileContent)
        {
            throw new NotImplementedException();
        }

        public void Update(IConfigurationImportContext context, Guid entityTargetId, byte[] fileContent)
        {
            this.Context = context;

            // Single throws InvalidOperationException when no station, or more than one, has this
            // Id; this runs before the try, so that error is not rewrapped.
            this.TopkapiSireneStation = this.Context.AllEntities.OfType<SireneStation>().Single(e => e.Id == entityTargetId);
 
            try
            {
                Context.ReportMessage(SirenesResources.LoadingConfiguration);

                Context.UpdateEntity(TopkapiSireneStation);
            }
            catch (Exception ex)
            {
                // Any failure inside the try block is rethrown as NotSupportedException, with the
                // inner message after the resource text, formatted under invariant culture.
                throw new NotSupportedException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1}", SirenesResources.NoUpdated, ex.Message));
            }

        }
    }
}
