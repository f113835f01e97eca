/*
 * A Windows Installer custom action writes a CleanupRequest value of 1 under a fixed key in the
 * 64-bit local-machine registry, and logs any error instead of failing.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace Okta.DeviceAccess.Installer.CustomActions
{
    public class CustomActions
    {
        private const string registryPath = @"Software\Okta\Okta Device Access";

        [CustomAction]
        public static ActionResult UninstallCleanup(Session session)
        {
            try
            {
                // Registry64 means a 32-bit installer process still writes to the 64-bit key.
                RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey subKey = baseKey.CreateSubKey(registryPath, writable: true);
                subKey.SetValue("CleanupRequest", 1);
            }
            catch (Exception ex)
            {
                session.Log("Unable to initiate cleanup request: " + ex.Message);
            }

            // Success is returned even after an exception, so a registry error never fails the
            // installation.
            return ActionResult.Success;
        }
    }
}
