/*
 * Holds a pair of version strings, set through the constructor and settable again afterwards.
 */
namespace Common.Models
{
    public class ApplicationInformation
    {
        public string server_version { get; set; }
        public string iprs_version { get; set; }

        public ApplicationInformation(string sv,string iprsv)
        {
            server_version = sv;
            iprs_version = iprsv;


        }


    }
}
