/*
 * Shows the licence state and activates a licence code. Start reads the machine code and refreshes
 * every binding. LicenseStatus is computed on each read, so it reflects an activation only after a
 * notification makes the view read it again. Activation runs through a callback that clears
 * IsWorking, sets Message, shows a toast once the licence is paid and raises those notifications.
 * The purchase command opens a buy address taken from the registry, or a fixed fallback when none
 * is stored.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using MelvoVia.Licensing;
using MelvoVia.Utilities;
using MelvoVia.Wpf.Helpers;
using log4net;
using Microsoft.Win32;

namespace MelvoVia.Wpf.ViewModels
{
    public class LicensingViewModel : BaseViewModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string MachineCode { get; set; }
        public string LicenseCode { get; set; }
        public string LicenseStatus
        {
            // Each read builds a new LicenseAccess and returns "Trial" or "Paid".
            get
            {
                var License = new LicenseAccess();
                if (!License.IsPaidLicense())
                {
                    return "Trial";
                }
                else
                {
                    return "Paid";
                }
            }
        }
        public string Message { get; set; }

        private bool isWorking;
        public bool IsWorking
        {
            get => isWorking;

            set
            {
                isWorking = value;
                RaisePropertyChanged(() => IsWorking);
            }
        }

        public void Start()
        {
            IsWorking = false;

            LicenseAccess License = new LicenseAccess();

            MachineCode = License.GetMachineCode();

            // MachineCode is a plain auto-property, so the null argument is what makes the view
            // read it and every other property.
            RaisePropertyChanged(null);
        }

        public ICommand SetLicenseCommand => new DelegateCommand(_ => true, ExecuteSetLicense);

        private void ExecuteSetLicense(object obj)
        {
            // Only a null code is ignored; an empty string is still sent for activation.
            if (LicenseCode == null)
            {
                return;
            }

            try
            {
                IsWorking = true;
                LicenseAccess.ActivateLicense(LicenseCode, (result, message) =>
                {
                    IsWorking = false;
                    // A failure shows the returned message, and a success clears it.
                    if (!result)
                    {
                        Message = message;
                    }
                    else
                    {
                        Message = "";
                    }

                    // The toast depends on a fresh paid-licence check, not on the result flag.
                    if (new LicenseAccess().IsPaidLicense())
                    {
                        ShowToast("Activation succeeded", ToastDuration.Short);
                    }

                    RaisePropertyChanged(() => LicenseStatus);
                    RaisePropertyChanged(() => Message);
                });
            }
            catch (Exception e)
            {
                ShowMessageBox(e.Message, MessageBoxButton.OK, MessageBoxResult.OK);
            }
        }


        public ICommand PurchaseCommand => new DelegateCommand(_ => true, ExecutePurchase);

        private void ExecutePurchase(object obj)
        {
            try
            {
                string url = GetPurchaseUrl();
                // A null or empty address opens nothing.
                if (!(url == null || url == ""))
                {
                    StartFileProcess(url);
                }
            }
            catch (Exception e)
            {
                ShowMessageBox(e.Message, MessageBoxButton.OK, MessageBoxResult.OK);
            }
        }

        /// <summary>
        /// Lookup order: LocalMachine first, then CurrentUser under the same key path. The "BuyURL"
        /// value defaults to empty when missing, and an empty result falls back to the fixed
        /// address below.
        /// </summary>
        private string GetPurchaseUrl()
        {
            string productGuid = "Software\\Digital River\\SoftwarePassport\\MelvoVia Services\\Data Toolbar\\0";
            string url = "";

            RegistryKey ComputerPassports = null;
            // OpenSubKey returns null when the key does not exist, which triggers the CurrentUser
            // attempt.
            ComputerPassports = Registry.LocalMachine.OpenSubKey(productGuid);
            if (ComputerPassports == null)
            {
                ComputerPassports = Registry.CurrentUser.OpenSubKey(productGuid);
            }

            if (ComputerPassports != null)
            {
                url = ComputerPassports.GetValue("BuyURL", "").ToString();
            }
            if (url == "")
            {
                url = "http://shop.example/purchase.html";
            }
            return url;
        }
    }
}
