/*
 * Supplies a component license: at runtime it returns a blob built from the saved key, and
 * otherwise it copies the component's RuntimeLicenseKey into the context and returns an empty
 * blob.
 */
using System;
using System.ComponentModel;
using System.Management;

namespace App.Certificates {
   internal class LicenseKeyProvider : LicenseProvider {
      public override License GetLicense(LicenseContext context,
                                         Type type,
                                         Object instance,
                                         bool allowExceptions) {
          Sftp.LicenseBlob license = null;
         if(context == null) {
            return null;
         }
         if(context.UsageMode == LicenseUsageMode.Runtime) {
            string savedKey = null;
            try {
               savedKey = context.GetSavedLicenseKey(type, null);
            }
            catch(System.Security.SecurityException) { }
            if(savedKey != null) {
               license = new Sftp.LicenseBlob(
                  System.Text.Encoding.Default.GetBytes(savedKey + "\0")); 
               VirtualDriveComponent component = (VirtualDriveComponent)instance;
               component.RuntimeLicenseKey = savedKey;
            }
            if(license != null) {
               return license;
            }
         }
         if(license == null) {
            string runtimeKey = null;
            VirtualDriveComponent driveComponent = (VirtualDriveComponent)instance;
            runtimeKey = driveComponent.RuntimeLicenseKey;
            if(runtimeKey != null) {
               context.SetSavedLicenseKey(type, runtimeKey);
            }
         }
         // This blob carries null instead of key bytes.
         return new Sftp.LicenseBlob(null);
      }
   }
}
