/*
 * Declares the OnDownloadProgressChanged handler, which receives only a percent value.
 */
namespace Advanced.Communication.Service
{
    public delegate void DownloadProgressEventHandler(int percent);
}
