using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using Privaro.Channels.Agent.Configuration;
using Privaro.Channels.Agent.Core.Helpers;

namespace Privaro.Channels.AgentService.UserProfile;

/// <summary>
/// Restores the CSP personalization settings from their backup file.
/// </summary>
public class CspRestorator : ICspRestorator
{
  /// <summary>
  /// Path of the CSP personalization key in Registry
  /// </summary>
  private const string PERSONALISATION_CSP_KEY =
    "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\PersonalizationCSP";

  /// <summary>
  /// Path of the CSP personalization subkey in registry
  /// </summary>
  private const string PERSONALISATION_CSP_SUBKEY =
    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\PersonalizationCSP";

  /// <summary>
  /// Lockscreen Image Path key in Registry
  /// </summary>
  private const string LOCKSCREEN_IMAGE_PATH = "LockScreenImagePath";

  /// <summary>
  /// Lockscreen Image status key in Registry
  /// </summary>
  private const string LOCKSCREEN_IMAGE_STATUS = "LockScreenImageStatus";

  /// <summary>
  /// Wallpaper Image Path key in Registry
  /// </summary>
  private const string WALLPAPER_IMAGE_PATH = "DesktopImagePath";

  /// <summary>
  /// Wallpaper Image Status key in Registry
  /// </summary>
  private const string WALLPAPER_IMAGE_STATUS = "DesktopImageStatus";

  private readonly ILogger<CspRestorator> logger;
  private readonly IPathsHelper pathsHelper;
  private readonly ISharedFileHelper fileHelper;

  /// <summary>
  /// Class constructor.
  /// </summary>
  public CspRestorator(ILogger<CspRestorator> logger,
    IPathsHelper pathsHelper, ISharedFileHelper fileHelper)
  {
    this.logger = logger;
    this.pathsHelper = pathsHelper;
    this.fileHelper = fileHelper;
  }

  /// <summary>
  /// Restores the CSP settings backed up and restored in the lock launcher
  /// </summary>
  public bool RestoreAllProfiles()
  {
    logger.LogInformation("Beginning CSP Restoration");

    // The && short-circuits, so if the lock screen restore fails, the wallpaper restore is
    // skipped.
    bool succeeded =
      RestorePersonalisationCSP(LOCKSCREEN_IMAGE_PATH, LOCKSCREEN_IMAGE_STATUS) &&
      RestorePersonalisationCSP(WALLPAPER_IMAGE_PATH, WALLPAPER_IMAGE_STATUS);

    if (succeeded)
    {
      // The backup file is deleted only when both value pairs were restored, so a failed run can
      // be retried using the same file.
      this.fileHelper.DeleteFileIfExists(this.pathsHelper.CspBackupFilePath());
      logger.LogInformation("CSP Restoration succeeded, backup file deleted.");
    }
    else
    {
      logger.LogInformation("Did not succeed to restore CSP config. Keeping the backup file.");
    }
    return succeeded;
  }


  private bool RestorePersonalisationCSP(string imagePathKey, string imageStatusKey)
  {
    bool succeeded = true;
    try
    {
      string backupFilePath = this.pathsHelper.CspBackupFilePath();
      // A missing backup counts as success, so the RestoreAllProfiles deletion that follows has
      // nothing to delete.
      if (!this.fileHelper.FileExists(backupFilePath))
      {
        logger.LogInformation("No CSP backup file found. No CSP restoration will be done");
        return succeeded;
      }

      // Opened from the 64-bit registry view, so a 32-bit process writes to the real key and not
      // to the WOW6432Node copy.
      using var openBaseKey = this.GetPersonalisationCSPKey();
      var iniConfig = new ConfigurationBuilder()
        .AddIniFile(backupFilePath, optional: true, reloadOnChange: false)
        .Build();

      // The INI section name is the full HKEY_LOCAL_MACHINE path. The subkey opened above is the
      // same key without the hive prefix.
      var section = PERSONALISATION_CSP_KEY;
      var valueKinds = new Dictionary<string, RegistryValueKind>
        {
          { imagePathKey, RegistryValueKind.String },
          { imageStatusKey, RegistryValueKind.DWord },
        };
      foreach (var valueName in valueKinds.Keys)
      {
        var value = iniConfig.GetSection(section)?.GetValue<string>(valueName);
        if (value != null)
        {
          // When the backup value is NULL, the registry value is deleted; a value that is
          // already absent counts as deleted.
          if ("NULL".Equals(value.ToUpper(), StringComparison.OrdinalIgnoreCase))
          {
            openBaseKey.DeleteValue(valueName, false);
          }
          else
          {
            // The status values are written as DWord from a string, and SetValue has to convert
            // that string into a number. A string that is not numeric throws and counts as
            // failure.
            openBaseKey.SetValue(valueName, value, valueKinds[valueName]);
          }
          logger.LogInformation("CSP personalisation {key} value restored", valueName);
        }
      }
    }
    catch (Exception e)
    {
      logger.LogWarning(e, "Problem encountered during CSP personalisation restoration");
      succeeded = false;
    }
    return succeeded;
  }

  private RegistryKey GetPersonalisationCSPKey()
  {
    using RegistryKey local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
    var openSubKey = local.OpenSubKey(PERSONALISATION_CSP_SUBKEY, true);
    if (openSubKey == null)
    {
      // Creates the key if it is missing. Both calls open it with write access, which needs rights
      // to HKEY_LOCAL_MACHINE.
      openSubKey = local.CreateSubKey(PERSONALISATION_CSP_SUBKEY, true);
    }
    return openSubKey;
  }
}
