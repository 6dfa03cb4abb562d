/*
 * Declares which fields the configuration forms show for each sirene entity type. Every type
 * starts with all fields hidden and only the listed ones shown. The station types put their
 * connection, data, series and photo fields into groups that start collapsed.
 */
namespace FendaVia.Influx.Sirenes
{
    using FendaVia.Em2s;
    using Lordetro.Em2s.Configuration.Services;

    public class SirenesConfigurationFormBuilder : IFormMetadataBuilder
    {
        public void Configure(IFormMetadataService metadataService)
        {
            // The service argument is checked before anything is registered on it.
            ValidationHelper.IsNotNull(metadataService, null);

            metadataService.ForType<SirenesMeasureSetting>(AllFieldsBehavior.Hide)
                .Show(e => e.Quantity)
                .Show(e => e.Minimum)
                .Show(e => e.Maximum)
                .Show(e => e.Qualification);

            // The mail group holds the POP3 connection fields read by NkePopDriver. It also holds
            // the identifier that NkeTask matches against the third underscore-separated part of
            // file names, and the time zone passed to the parser.
            metadataService.ForType<NkeSireneStation>(AllFieldsBehavior.Hide)
                .Show(e => e.Location)
                .Hide(e => e.FinalInvalidationTimeSeries)
                .Hide(e => e.ManualInvalidationTimeSeries)
                .BeginGroup(SirenesResources.Mail, isCollapsed: true)
                    .Show(e => e.ServerAddress)
                    .Show(e => e.ServerPort)
                    .Show(e => e.UseSsl)
                    .Show(e => e.UserName)
                    .Show(e => e.Password)
                    .Show(e => e.StationIdentifier)
                    .Show(e => e.SystemTimeZone)
                    .Show(e => e.DownloadConfigurationAndUpdate)
                .EndGroup()
                .BeginGroup(SirenesResources.Series, isCollapsed: true)
                    .Show(e => e.AutomaticInvalidationTimeSeries)
                    .Show(e => e.IndicatorTimeSeries)
                .EndGroup()
                .BeginGroup(SirenesResources.Photo, isCollapsed: true)
                    .Show(e => e.Photo)
                .EndGroup();

            // Ijinus stations get a data group with directories in place of the mail group; their
            // series and photo groups match the NKE layout.
            metadataService.ForType<IjinusSireneStation>(AllFieldsBehavior.Hide)
                .Show(e => e.Location)
                .Hide(e => e.FinalInvalidationTimeSeries)
                .Hide(e => e.ManualInvalidationTimeSeries)
                .BeginGroup(SirenesResources.Data, isCollapsed: true)
                    .Show(e => e.DataDirectory)
                    .Show(e => e.ArchiveDirectory)
                    .Show(e => e.DownloadConfigurationAndUpdate)
                .EndGroup()
                .BeginGroup(SirenesResources.Series, isCollapsed: true)
                    .Show(e => e.AutomaticInvalidationTimeSeries)
                    .Show(e => e.IndicatorTimeSeries)
                .EndGroup()
                .BeginGroup(SirenesResources.Photo, isCollapsed: true)
                    .Show(e => e.Photo)
                .EndGroup();

            // Plain sirene stations keep only location, the series group and the photo group.
            metadataService.ForType<SireneStation>(AllFieldsBehavior.Hide)
                .Show(e => e.Location)
                .Hide(e => e.FinalInvalidationTimeSeries)
                .Hide(e => e.ManualInvalidationTimeSeries)
                .BeginGroup(SirenesResources.Series, isCollapsed: true)
                    .Show(e => e.AutomaticInvalidationTimeSeries)
                    .Show(e => e.IndicatorTimeSeries)
                .EndGroup()
                .BeginGroup(SirenesResources.Photo, isCollapsed: true)
                    .Show(e => e.Photo)
                .EndGroup();

            metadataService.ForType<SirenesMeasure>(AllFieldsBehavior.Hide)
                .Show(e => e.ValueTimeSeries)
                .Show(e => e.IndicatorTimeSeries);

            // Qualification ranks show only their quality rank and rule.
            metadataService.ForType<MeasureQualificationRank>(AllFieldsBehavior.Hide)
                .Show(e => e.QualityRank)
                .Show(e => e.Rule);

            // General settings expose the scheduler and the list of measure mappings, each mapping
            // edited through its file tag name and quantity as set up below.
            metadataService.ForType<NkeGeneralSettings>(AllFieldsBehavior.Hide)
                .Show(e => e.InfluxScheduler)
                .Show(e => e.MeasureSettings);

            metadataService.ForType<NkeGeneralSettingsMeasureMapping>(AllFieldsBehavior.Hide)
                .Show(e => e.FileTagName)
                .Show(e => e.Quantity);
        }
    }
}
