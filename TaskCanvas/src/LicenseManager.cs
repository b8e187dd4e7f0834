/*
 * Decides whether the add-in may run, based on a stored registration or else a 30-day trial. The
 * constructor loads and verifies any saved registration and, only if none is valid, loads or
 * starts the trial record. CheckRegistration must run before CanRun or RegistrationStatus mean
 * anything, because canRun starts false. Failures while loading are recorded in initRegError or
 * trialLoadingError rather than thrown, and CheckRegistration turns them into messages and a
 * registration prompt.
 */
using System;
using System.Windows;

namespace TaskCanvas
{
    internal class LicenseManager
    {
        public LicenseManager()
        {
            InitReg();
            if (!validRegKey)
            {
                InitTrial();
            }
        }

        /// <summary>
        /// Checks in order: valid key, broken saved registration, broken or future-dated trial,
        /// then days elapsed; each blocked case shows a message and offers the registration dialog,
        /// which can still allow running.
        /// </summary>
        public void CheckRegistration()
        {
            //Work cases and stop Task Canvas launch if needed.
            if (validRegKey)
            {
                canRun = true;
            }
            else
            {
                if (initRegError != null)
                {
                    //Some problem happened with loading the registration info.
                    canRun = false;
                    ShowReenterRegInfoMessage();
                    StartRegistrationOnCheck();
                }
                else
                {
                    if (trialLoadingError)
                    {
                        canRun = false;
                        ShowTrialEndMessage();
                        StartRegistrationOnCheck();
                    }
                    else
                    {
                        // With a first run 25 days ago, 25 falls in the 23 to 29 warning band, so
                        // the add-in runs and reminds that 5 days are left; at 30 it is blocked.
                        uint daysElapsed = GetTrialDaysElapsed();
                        if (daysElapsed < warningTrialExpiring)
                        {
                            canRun = true;
                        }
                        else if (daysElapsed >= warningTrialExpiring && daysElapsed < trialDaysPeriod)
                        {
                            canRun = true;
                            // The reminder is shown at most once per calendar day, and the date is
                            // saved before the message appears.
                            if ((DateTime.Today - trialInfo.lastOrderReminder).Days > 0)
                            {
                                trialInfo.lastOrderReminder = DateTime.Today;
                                SaveTrial();
                                ShowTrialEndingMessage();
                            }
                        }
                        else
                        {
                            canRun = false;
                            ShowTrialEndMessage();
                            StartRegistrationOnCheck();
                        }
                    }
                }
            }
        }

        public bool CanRun()
        {
            return canRun;
        }

        public string RegistrationStatus()
        {
            if (validRegKey)
            {
                return "Registered to " + registeredName + ".";
            }
            else
            {
                // Relies on CheckRegistration having set canRun; an unregistered copy that may run
                // is within its trial, so the days left are positive here.
                if (!canRun)
                {
                    return "Unregistered - trial period has expired.";
                }
                else
                {
                    return "Unregistered - " + GetTrialDaysLeftMessage() + ".";
                }
            }
        }

        public bool IsRegistered()
        {
            return validRegKey;
        }

        public void StartRegistration(Window owner)
        {
            StartRegistrationImpl(owner);

            // canRun is only raised here, never lowered, so cancelling keeps the previous state.
            if (validRegKey)
            {
                canRun = true;
            }
        }

        private void StartRegistrationOnCheck()
        {
            StartRegistrationImpl(null);

            if (validRegKey)
            {
                canRun = true;
            }
        }

        private string GetTrialDaysLeftMessage()
        {
            uint daysLeft = getTrialDaysLeft();
            // Plural unless exactly one: 1 gives "1 trial day left" and 0 gives "0 trial days
            // left".
            string s = (daysLeft != 1) ? "s" : "";
            return daysLeft.ToString() + " trial day" + s + " left";
        }

        private uint getTrialDaysLeft()
        {
            return trialDaysPeriod - GetTrialDaysElapsed();
        }

        private uint GetTrialDaysElapsed()
        {
            // Whole days from the first run to today; a first run after today is flagged in
            // InitTrial, so CheckRegistration never reaches this for that case.
            return (uint)(DateTime.Today - trialInfo.firstRun).Days;
        }

        private void InitReg()
        {
            try
            {
                // A null result means nothing was saved, which is not an error and leads to the
                // trial.
                ProtectedRegistrationInformation pri = Storage.LoadRegistration();
                if (pri != null)
                {
                    RegistrationInformation regInfo = LicenseRegistration.Unprotect(pri);
                    // Verify throws on a bad key; its message becomes initRegError and validRegKey
                    // stays false.
                    LicenseRegistration.Verify(regInfo.key);
                    SetRegistration(regInfo);
                }
            }
            catch (Exception exc)
            {
                initRegError = exc.Message;
            }
        }

        private void InitTrial()
        {
            try
            {
                trialInfo = TrialInfoSerializable.Convert(Storage.LoadTrial());

                // A missing record, or one from another version, starts a new trial today, so each
                // version gets its own trial period.
                if (trialInfo == null || trialInfo.version != currentVersion)
                {
                    trialInfo = new TrialInfo();
                    trialInfo.version = currentVersion;
                    trialInfo.firstRun = DateTime.Today;
                    SaveTrial();
                }
                else
                {
                    int daysSinceTrialStart = (DateTime.Today - trialInfo.firstRun).Days;
                    // A first run dated after today, such as after the system date moved back,
                    // counts as a loading error and blocks the trial.
                    if (daysSinceTrialStart < 0)
                    {
                        trialLoadingError = true;
                    }
                }
            }
            catch (Exception)
            {
                trialLoadingError = true;
            }
        }

        private void SaveTrial()
        {
            try
            {
                // Save failures are swallowed; the in-memory record still drives this session.
                Storage.SaveTrial(new TrialInfoSerializable(trialInfo));
            }
            catch (Exception)
            {
            }
        }

        private void StartRegistrationImpl(Window owner)
        {
            RegistrationDialog d = new RegistrationDialog();
            d.Owner = (owner != null) ? owner : Application.Current.MainWindow;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            if (d.ShowDialog() == true)
            {
                MessageBox.Show("Thank you for registering Task Canvas!", "Registration", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                
                // The registration takes effect for this session before saving; a save failure
                // raised as ApplicationException is shown, while other exceptions propagate to the
                // caller.
                SetRegistration(d.GetRegistrationInformation());

                try
                {
                    Storage.SaveRegistration(LicenseRegistration.Protect(d.GetRegistrationInformation()));
                }
                catch(ApplicationException aExc)
                {
                    MessageBox.Show(aExc.Message, "[Task Canvas] Save registration", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Sets validRegKey without checking; the callers pass information already verified, either
        /// in InitReg or by RegistrationDialog.
        /// </summary>
        private void SetRegistration(RegistrationInformation info)
        {
            registeredName = info.name;
            validRegKey = true;
        }

        private void ShowReenterRegInfoMessage()
        {
            MessageBox.Show(initRegError + Environment.NewLine + Environment.NewLine + "Please re-enter your registration information.",
                "[Task Canvas] Loading registration", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void ShowTrialEndMessage()
        {
            MessageBox.Show("Please order a license to continue using Task Canvas.", "[Task Canvas] Trial period has expired",
                MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        private void ShowTrialEndingMessage()
        {
            MessageBox.Show("Please consider ordering a Task Canvas license - only " + GetTrialDaysLeftMessage() + ".",
                "[Task Canvas] Trial period", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        /// <summary>
        /// The trial length and the day from which daily reminders start, both counted from the
        /// first run.
        /// </summary>
        private static uint trialDaysPeriod = 30;
        private static uint warningTrialExpiring = 23;
        /// <summary>
        /// Compared with the stored trial version; changing it resets the trial in InitTrial.
        /// </summary>
        private static Version currentVersion = new Version("3.0.5");

        private string registeredName;
        private string initRegError;
        private bool canRun;
        private bool validRegKey;
        private bool trialLoadingError;
        private TrialInfo trialInfo;
    }
}
