/*
 * Declares an empty DownloadService class whose constructor does nothing.
 */
namespace Player.Services
{
    class DownloadService
    {
        public DownloadService()
        {

        }
 
    }
}
