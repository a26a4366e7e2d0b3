/*
 * Holds fixed download addresses for configuration files, each built by appending a file name to
 * BASECONFIG, so changing that base moves every address.
 */
using System.ComponentModel.Design.Serialization;

namespace FENMERIO.TorsaTec
{
    public static class KnownURLs
    {
        public static readonly string BASECONFIG = "https://configstore.example/appconfig/";

        public static readonly string URL_CUBELIST =
            BASECONFIG + "cubelist.json";

        public static readonly string READ4METEMPLATE =
            BASECONFIG + "read4metemplate.json";

        public static readonly string HRADVISOR_DATA =
            BASECONFIG + "torsatec-hradvisor.json.gz";

        /// <summary>
        /// The file name is stored already percent-encoded, with %20 for spaces, and is used as it
        /// is.
        /// </summary>
        public static readonly string HRADVISOR_PDF =
            BASECONFIG + @"hradvisor/BenefitsWelfare%20Group%20Final_ENG.pdf";
    }
}
