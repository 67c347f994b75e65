using System;
using FennoLin.ViewModels.AppUpdate;
using Services;
using System.Windows;
using EvlaNex.Views;


namespace EvlaNex.Utils
{
	public static class PopupHelper
	{
		// this enum is based on 2 conditions that need to be fulfilled in order to display popup:
		// 1. respect chronological order; this means that popup is not shown untill its date passes
		// 2. respect grace period - maximum 1 month after date on which this popup should be displayed
		public enum PopupType
		{
			None = 0,
			NewYear = 1,
			Spring = 2,
			Summer = 3,
			BlackFriday = 4,
			Shredding = 5,
            SixWeeks = 6 
        }

        // special constants for new settings values that control popup shows
        private const string SETTING_KEY_NEWYEAR = "PopupNewYear";
		private const string SETTING_KEY_SPRING = "PopupSpring";
		private const string SETTING_KEY_SUMMER = "PopupSummer";
		private const string SETTING_KEY_BLACKFRIDAY = "PopupBlackFriday";
		private const string SETTING_KEY_FILES = "FileErrorsCleaned";
		private const string SETTING_KEY_REGISTRY = "RegistryErrorsCleaned";
		private const string SETTING_KEY_COOKIES = "TrackingCookiesCleaned";
		private const string SETTING_KEY_10K_ISSUES = "Overlay10KIssues";
		private const string SETTING_KEY_SHREDDING = "PopupShredding";
        private const string SETTING_KEY_SIXWEEKS = "PopupSixWeeks";
        private const string SETTING_KEY_EXPERIENCE8 = "Experience8";
        private const string SETTING_SCAN_NOTIFICATIONS = "EnableScanNotifications";



		/// <summary>
		/// Gets view type for popup to be shown
		/// </summary>
		/// <returns>null if no popup needs to be shown</returns>
		public static Type GetCurrentPopupViewType(int gracePeriodDays = 60)
		{
		    var registrationStatus = new SubscriptionUtils().getRegistrationStatus("", false);
		    if (registrationStatus == Services.Definitions.RegistrationResponseTypes.Expired)
		    {
		        return null;
		    }

		    var popup = GetCurrentPopup(gracePeriodDays);

			// Shredding notification is shown independently
		    if (popup == PopupType.Shredding)
		    {
                // continue with displaying of Shredding notification
		    }
		    else if (popup == PopupType.None)
			{
				// additional Overlay10K "pseudo-popup" - only during initial popup of an event
				if (SettingsHelper.GetValue<string>(SETTING_KEY_10K_ISSUES) != "1")
				{
					string strFiles = SettingsHelper.GetValue<string>(SETTING_KEY_FILES);
					string strRegistry = SettingsHelper.GetValue<string>(SETTING_KEY_REGISTRY);
					string strCookies = SettingsHelper.GetValue<string>(SETTING_KEY_COOKIES);
					long files = 0, registry = 0, cookies = 0;
					// convert to long
					long.TryParse(strFiles, out files);
					long.TryParse(strRegistry, out registry);
					long.TryParse(strCookies, out cookies);
					if (files + registry + cookies > 10000)
					{
						SettingsHelper.SetValue(SETTING_KEY_10K_ISSUES, "1");
						return typeof(Overlay10KDummyView);
					}
				}
				return null;
			}
			else
			{
				// mark this popup as already shown
				MarkPopupAsShown(popup);
			}

			switch (popup)
			{
				case PopupType.NewYear:
					return typeof (PopupNewYearView);
				case PopupType.Spring:
					return typeof (PopupSpringView);
				case PopupType.Summer:
					return typeof (PopupSummerView);
				case PopupType.BlackFriday:
					return typeof (PopupBlackFridayView);
				case PopupType.Shredding:
					return typeof (ShreddingPopupView);
                case PopupType.SixWeeks:
                    return typeof (SixWeeksPopupView);

			}
			return null;
		}


		/// <summary>
		/// Determine which popup should be shown
		/// </summary>
		/// <returns></returns>
		public static PopupType GetCurrentPopup(int gracePeriodDays = 10)
		{
			var currentDate = DateTime.Now;
			var currentYear = currentDate.Year;

            // here we store the date of first startup after install
	        var installedDate = currentDate;
	        if (!DateTime.TryParse(SettingsHelper.GetValue<string>(SETTING_KEY_EXPERIENCE8), out installedDate))
	        {
	            SettingsHelper.SetValue(SETTING_KEY_EXPERIENCE8, currentDate.ToString("yyyy-MM-dd"));
	        }

            // check sequentialy in which popup should be shown

            var newYearDate = new DateTime(currentYear, 1, 1);
            var SpringDate = new DateTime(currentYear, 3, 20);
            var SummerDate = new DateTime(currentYear, 6, 20);
            var blackFridayDate = GetThanksgivingDate(currentYear);
            var BlackFridayDate = blackFridayDate.AddDays(1);


			// default result
            var popup = PopupType.None;

            if (IsWithinGracePeriod(currentDate, newYearDate, gracePeriodDays))
                {
                    // grace period for NewYear 
                    popup = PopupType.NewYear;
                    if (HasPopupBeenShownThisYear(SETTING_KEY_NEWYEAR, currentYear))
                    {
                        // ups, popup is already shown, show none
                        popup = PopupType.None;
                    }
                }
                else if (IsWithinGracePeriod(currentDate, SpringDate, gracePeriodDays))
                {
                    // grace period for Spring 
                    popup = PopupType.Spring;
                    if (HasPopupBeenShownThisYear(SETTING_KEY_SPRING, currentYear))
                    {
                        // ups, popup is already shown, show none
                        popup = PopupType.None;
                    }
                }
                else if (IsWithinGracePeriod(currentDate, SummerDate, gracePeriodDays))
                {
                    popup = PopupType.Summer;
                    if (HasPopupBeenShownThisYear(SETTING_KEY_SUMMER, currentYear))
                    {
                        // ups, popup is already shown, show none
                        popup = PopupType.None;
                    }
                }
                else if (IsWithinGracePeriod(currentDate, BlackFridayDate, gracePeriodDays))
                {
                    // grace period for BlackFriday 
                    popup = PopupType.BlackFriday;
                    if (HasPopupBeenShownThisYear(SETTING_KEY_BLACKFRIDAY, currentYear))
                    {
                        // ups, popup is already shown, show none
                        popup = PopupType.None;
                    }
                }

            // shredding - free time
            var freeCpu = SettingsHelper.GetValue<string>(SETTING_SCAN_NOTIFICATIONS);
            if (freeCpu == null || freeCpu == "1")
            {
                if (popup == PopupType.None)
                {
                    if (SettingsHelper.GetValue<string>(SETTING_KEY_SHREDDING) != "1")
                    {
                        DateTime installdt = currentDate;
                        if (DateTime.TryParse(SettingsHelper.GetValue<string>(SETTING_KEY_EXPERIENCE8), out installdt))
                        {
                            if (currentDate.Subtract(installdt).TotalDays >= 5)
                            {
                                SettingsHelper.SetValue(SETTING_KEY_SHREDDING, "1");
                                popup = PopupType.Shredding;
                            }
                        }else{
                            SettingsHelper.SetValue(SETTING_KEY_EXPERIENCE8, currentDate.ToString("yyyy-MM-dd"));
                        }
                    }
                    
                    if (popup == PopupType.None && SettingsHelper.GetValue<string>(SETTING_KEY_SIXWEEKS) != "1")
                    {
                        DateTime installdt = currentDate;
                        if (DateTime.TryParse(SettingsHelper.GetValue<string>(SETTING_KEY_EXPERIENCE8), out installdt))
                        {
                            if (currentDate.Subtract(installdt).TotalDays >= 42)
                            {
                                SettingsHelper.SetValue(SETTING_KEY_SIXWEEKS, "1");
                                popup = PopupType.SixWeeks;
                            }
                        }else{
                            SettingsHelper.SetValue(SETTING_KEY_EXPERIENCE8, currentDate.ToString("yyyy-MM-dd"));
                        }
                    }
                }
            }

			return popup;
		}


		/// <summary>
		/// Determines whether popup has already been shown this year
		/// </summary>
		/// <param name="settingKey"></param>
		/// <param name="currentYear"></param>
		/// <returns></returns>
		private static bool HasPopupBeenShownThisYear(string settingKey, int currentYear)
		{
			var value = SettingsHelper.GetValue<int>(settingKey);
			return value == currentYear;
		}


		/// <summary>
		/// Marks popup as shown
		/// </summary>
		/// <param name="popupType"></param>
		public static void MarkPopupAsShown(PopupType popupType)
		{
			var currentYear = DateTime.Now.Year;
			string key = "";
			switch (popupType)
			{
				case PopupType.NewYear:
					key = SETTING_KEY_NEWYEAR;
					break;
				case PopupType.Spring:
					key = SETTING_KEY_SPRING;
					break;
				case PopupType.Summer:
					key = SETTING_KEY_SUMMER;
					break;
				case PopupType.BlackFriday:
					key = SETTING_KEY_BLACKFRIDAY;
					break;
				default:
					// do nothing
					return ;
			}
			SettingsHelper.SetValue(key, currentYear);
		}

		/// <summary>
		/// Determines whether now is within grace period after a specific date
		/// </summary>
		/// <param name="currentDate"></param>
		/// <param name="triggerDate"></param>
		/// <param name="gracePeriodDays"></param>
		/// <returns></returns>
		private static bool IsWithinGracePeriod(DateTime currentDate, DateTime triggerDate, int gracePeriodDays)
		{
			var currentDateOnly = currentDate.Date;
			var triggerDateOnly = triggerDate.Date;
			var graceEnd = triggerDateOnly.AddDays(gracePeriodDays);
			return (currentDateOnly >= triggerDateOnly && currentDateOnly <= graceEnd);
		}


		static DateTime GetThanksgivingDate(int year)
		{
			DateTime novemberFirst = new DateTime(year, 11, 1);
			int daysUntilThursday = ( (int)DayOfWeek.Thursday - (int)novemberFirst.DayOfWeek + 7) % 7;
			DateTime firstThursday = novemberFirst.AddDays(daysUntilThursday);
			DateTime thanksgiving = firstThursday.AddDays(21);
			return thanksgiving;
		}


        /// <summary>
        /// Fake View Type for showing 10Kdummy overlay
        /// </summary>
        public class Overlay10KDummyView
		{
		}
    }
}
