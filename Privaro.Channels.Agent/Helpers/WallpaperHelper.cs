/*
 * Downloads a wallpaper image named by a message and applies it to every monitor through the
 * IDesktopWallpaper COM interface. DisplayWallpaperAsync resolves the URL, picks a local path with
 * "wallpaper.png" as the fallback name, downloads the file, checks that it exists and then calls
 * SetWallpaper. Every exception from that sequence is logged and swallowed. SetWallpaper retries
 * each monitor separately, blocking the thread between attempts. GetCurrentWallpaperPath reports
 * only the first monitor's image.
 */
using Microsoft.Extensions.Logging;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.Core.Models;
using Privaro.Channels.Agent.Compat;

namespace Privaro.Channels.Agent.Helpers
{
    public class WallpaperHelper : IWallpaperHelper
    {
        private readonly IRessourceHelper ressourceHelper;
        private readonly IPathsHelper pathsHelper;
        private readonly IHttpRequestHelper requestHelper;
        private readonly ILogger<WallpaperHelper> logger;



        public WallpaperHelper(
            IRessourceHelper ressourceHelper,
            IPathsHelper pathsHelper,
            IHttpRequestHelper requestHelper,
            ILogger<WallpaperHelper> logger)
        {
            this.ressourceHelper = ressourceHelper;
            this.pathsHelper = pathsHelper;
            this.requestHelper = requestHelper;
            this.logger = logger;
        }

        public async Task DisplayWallpaperAsync(string serverConnectionId, IMessage message)
        {
            try
            {
                logger.LogInformation("Starting Wallpaper execution");
                string uri = ressourceHelper.GetUrlFromMessage(message);
                string filePath = pathsHelper.GetFileNameFromUri(uri, "wallpaper.png");
                // The download helper returns the path to use, which can differ from the proposed
                // one. That returned path is the one checked and applied.
                filePath = await requestHelper.TryDownloadAsync(uri, filePath, "image/png");
                
                // The existence check uses System.IO.File directly, not an IFileSystem
                // abstraction.
                if(System.IO.File.Exists(filePath) == false)
                {
                    logger.LogError("Wallpaper file {filePath} doesn't exist", filePath);
                    return;
                }
                
                logger.LogInformation("Wallpaper file {filePath} exists", filePath);
                SetWallpaper(filePath);

            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not set wallpaper because of error");
            }
        }

        public void SetWallpaper(string filePath)
        {
#pragma warning disable IL3000 // Avoid accessing Assembly file path when publishing as a single file
            // A new COM object is created on each call, and no state is kept between calls.
            IDesktopWallpaper desktopWallpaper = (IDesktopWallpaper) new DesktopWallpaperClass();
#pragma warning restore IL3000 // Avoid accessing Assembly file path when publishing as a single file


            for (uint i = 0; i < desktopWallpaper.GetMonitorDevicePathCount(); i++)
            {
                string monitorId = desktopWallpaper.GetMonitorDevicePathAt(i);
                // The position is set on every pass of the loop, before that monitor's image is
                // set.
                desktopWallpaper.SetPosition(DesktopWallpaperPosition.Fit);

                bool isWallpaperChanged = false;
                DateTime startTime = DateTime.UtcNow;
                while (!isWallpaperChanged)
                {
                    try
                    {
                        // The time limit applies per monitor: each one gets up to about two
                        // minutes of retries before the loop moves on to the next.
                        if ((DateTime.UtcNow - startTime).TotalMinutes > 2)
                        {
                            isWallpaperChanged = true;
                            logger.LogError("Retrying for more than 2 minutes, aborting Wallpaper change");
                            break;
                        }
                        logger.LogDebug(
                            "Changing the Wallpaper, file path = {WallpaperImageFile}, Monitor ={MonitorId} ",
                            filePath,
                            monitorId);
                        desktopWallpaper.SetWallpaper(monitorId, filePath);
                        isWallpaperChanged = true;
                        logger.LogDebug(
                            "Wallpaper changed successfully, file path = {WallpaperImageFile}, Monitor ={MonitorId} ",
                            filePath,
                            monitorId);
                    }
                    catch (Exception ex)
                    {
                        Random rnd = new Random();
                        // This blocks the calling thread for 200 to 299 ms. When
                        // DisplayWallpaperAsync runs SetWallpaper, that async call blocks as well.
                        Thread.Sleep(200 + rnd.Next(0, 100));
                        logger.LogDebug(ex, "Wallpaper change failed, new attempt... (Monitor ={MonitorId}) ", monitorId);
                        continue;
                    }
                }
            }
        }

        public string GetCurrentWallpaperPath()
        {
#pragma warning disable IL3000 // Avoid accessing Assembly file path when publishing as a single file
            IDesktopWallpaper desktopWallpaper = (IDesktopWallpaper)new DesktopWallpaperClass();
#pragma warning restore IL3000 // Avoid accessing Assembly file path when publishing as a single file

            // Index 0 is used, so with several monitors only the first one's wallpaper path is
            // returned.
            string monitorId = desktopWallpaper.GetMonitorDevicePathAt(0);

            return desktopWallpaper.GetWallpaper(monitorId);
        }
    }
}
