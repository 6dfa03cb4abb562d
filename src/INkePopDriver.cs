/*
 * Declares a single method, DownloadAttachments, which takes general settings and a station and
 * returns a string.
 */
namespace FendaVia.Influx.Sirenes {
    public interface INkePopDriver {

        string DownloadAttachments(NkeGeneralSettings settings, NkeSireneStation station);

    }
}
