/*
 * Holds the fixed values the rest of the program reads: server and web addresses, registry and
 * folder names, executable names, analytics settings, pipe names and the explanatory texts shown
 * for browser and startup findings. Only the AppVersion getter and the two API addresses that pass
 * through ServerSetting.At run any code. The kind of declaration matters when editing: a const is
 * copied into every assembly that uses it at compile time, a static readonly field is read at run
 * time, and APP_IDLE can be changed by any code while the program runs.
 */
using System;

namespace Services.Definitions
{
    /// <summary>
    /// The class isn't static, so instances can be created, but every member is static and an
    /// instance carries no state of its own.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// The readonly modifier fixes only the array reference, so callers can still overwrite its
        /// elements at run time. The first entry is the same address as REG_URL_BASE and
        /// UPDATE_CHECK_URL_BASE further down, so moving the registration host means editing all
        /// three.
        /// </summary>
        public static readonly String[] REG_BASE_URLs = new string[] {"http://registration.vendor.example/fennolin/",
                                                                            "http://activation-eu.company.example/fennolin/"};

        /// <summary>
        /// A single-entry list holding the same address as the SUBSCRIPTION_URL_BASE_POST const
        /// below; they are separate declarations, so editing one leaves the other unchanged.
        /// </summary>
        public static readonly String[] SUBSCRIPTION_BASE_POST_URLs = new String[] {
            "https://vendor.example/buy/functions/getSubscription/fennolin.php"
        };

        /// <summary>
        /// A subkey path with no hive prefix, so the hive is chosen by whoever opens it; the
        /// verbatim string keeps the single backslash as written.
        /// </summary>
        public const string   REGISTRY_MAIN_KEY = @"Software\DraleRel";
        /// <summary>
        /// REGISTRY_APP_NAME, APP_DATA_FOLDER, APP_FOLDER and FennoLinAppName all hold the same
        /// text but are declared separately, so a rename has to touch each of them.
        /// </summary>
        public const string    REGISTRY_APP_NAME = "DraleRel";
        /// <summary>
        /// A second subkey path, distinct from REGISTRY_MAIN_KEY and also without a hive prefix.
        /// </summary>
        public const string REGISTRY_MAIN_KEY_OLD = @"Software\Belvarex";
        public const string   APP_DATA_FOLDER = "DraleRel";
        /// <summary>
        /// These three purchase addresses end in a slash, unlike BuyNowNoStatsUrl and the renew
        /// addresses below, which name .php pages directly.
        /// </summary>
        public static readonly String BuyNowUrl = "https://product.example/scan-thankyou/";
        public static readonly String BuyNowUrlFree = "https://product.example/scan/";
        public static readonly String BuyNowUrlFree_New = "https://product.example/results/";

        public static readonly String BuyUninstallerPopup = "https://product.example/automate/";
        /// <summary>
        /// Returns the field as it stands. Because the field is static readonly and fixed once
        /// Constants is initialized, the method and the field always give the same string.
        /// </summary>
        public static String BuyUninstallerPopupUrl() { return BuyUninstallerPopup; }
        public static readonly String MY_ACCOUNT_URL = "https://product.example/my-account/";

        /// <summary>
        /// Several pages here have near-identical names but different addresses, so a change should
        /// be made by field name and not by matching on the text.
        /// </summary>
        public static readonly String BuyNowNoStatsUrl = "https://product.example/activate-fennolin.php";
        public static readonly String RenewSubcriptionWithStatsUrl = "https://product.example/renew-subscription.php";
        public static readonly String RenewSubcriptionNoStatsUrl = "https://product.example/renew-fennolin.php";
        public static readonly String OneTimeOffer25 = "https://product.example/vip-one-time-discount.php";
        public static readonly String OneTimeOffer50 = "https://product.example/50-offer.php";
        public static readonly String BACKOFFICE_URL = "https://company.example/";
        public static readonly String FENNOLIN_URL = "https://product.example/";
        public static readonly String FACEBOOK_URL = "https://facebook.com/dralerel";
        public static readonly String TWITTER_URL = "https://twitter.com/dralerel";
        public static readonly String LINKEDIN_URL = "http://www.linkedin.com/company/fennolin";
        public static readonly String TERMS_URL = "https://product.example/terms/";
        public static readonly String PRIVICY_URL = "https://product.example/privacy/";
        public static readonly String UNINSATALL_URL = "https://support.vendor.example/en/collections/2425490-uninstall-fennolin";
        public static readonly String LICENSE_URL = "https://product.example/eula/";
        /// <summary>
        /// This address already carries the query string src=about, so any further parameter
        /// appended to it must begin with &amp; rather than ?.
        /// </summary>
        public static readonly String ACTIVATE_URL = "https://product.example/activate-fennolin?src=about";
        public static readonly String UPGRADE_URL = "https://product.example/update/";
        public static readonly String BUY_NOW_LINK = "https://product.example/activate/";
        public static readonly String PRICING_LINK = "https://product.example/upgrade/";
        public static readonly String GET_ULTIMATE_LINK = "https://product.example/activation-code";
        public static readonly String FENNOLIN_SUPPORT_LINK = "https://support.product.example/en/";

        /// <summary>
        /// A bare file name with no folder, so the caller decides which directory it is resolved
        /// against.
        /// </summary>
        public static readonly String FENNOLIN_HELP_FILE = "FennoLin.chm";

        public static readonly String FENNOLIN_ADDITIONAL_LINK = "download-fennolin-pro-to-an-additional-computer";
        public static readonly String FENNOLIN_NEW_LINK = "transfer-fennolin-pro-to-a-new-computer";
        public static readonly String FENNOLIN_PRO_DOWNLOAD = "fennolin-pro-download";
        public static readonly String FENNOLIN_SUPPORT = "support";
        public static readonly String FENNOLIN_ABOUT = "about";
        public static readonly String FENNOLIN_HELP_GUIDE_LINK = "help-guide";
        public static readonly String FENNOLIN_FAQ_LINK = "faq";
        public static readonly String FENNOLIN_TRIAL_LINK = "free-trial.php";

        //update infos
        public static readonly String FENNOLIN_API = ServerSetting.At("http://api.vendor.example");
        /// <summary>
        /// Like FENNOLIN_API above, this value is the return of ServerSetting.At and not the
        /// literal itself. The call runs once, when Constants is first initialized, in the order
        /// the fields are written. If it throws, the type initializer fails and every later use of
        /// Constants throws TypeInitializationException.
        /// </summary>
        public static readonly String BELVAREX_API = ServerSetting.At("https://api2.company.example");
        /// <summary>
        /// The optimizer, report, store and drivers paths begin with a slash, while the updates/v2
        /// paths below do not. The two groups therefore need different joining when they are
        /// combined with an API base.
        /// </summary>
        public static readonly String FENNOLIN_API_RESOURCE = "/optimizer/v1/data";
        public static readonly String FENNOLIN_API_RESOURCE_COOKIE = "/optimizer/v1/cookie";
        public static readonly String FENNOLIN_API_FLAGS = "/optimizer/v1/flags";
        public static readonly String FENNOLIN_API_SYS_REPORT = "/fennolin/system-report.php";
        public static readonly String BELVAREX_STORE_INSTALLED_APPS = "/store";
        public static readonly String BELVAREX_STORE_DRIVERS = "/drivers";
        /// <summary>
        /// These paths have no leading slash. They only form a valid address when joined to a base
        /// that ends in a slash or with one added between.
        /// </summary>
        public static readonly String FENNOLIN_API_CURRENT_VERSION = "updates/v2/version/latest";
        public static readonly String FENNOLIN_API_ADDITIONS = "updates/v2/additions";
        public static readonly String FENNOLIN_API_REMOVALS = "updates/v2/removals";
        public static readonly String FENNOLIN_API_OPTIMIZER_ADDITIONS = "updates/v2/optimizeradditions";
        public static readonly String FENNOLIN_API_OPTIMIZER_REMOVALS = "updates/v2/optimizerremovals";
        /// <summary>
        /// As a const bool, the value is fixed at compile time in each assembly that uses it, so a
        /// branch on it is settled there; changing it only takes effect once those assemblies are
        /// rebuilt.
        /// </summary>
        public const bool ADVANCED_TOOLS_REPORT_REPAIR_ENABLED = true;
        //constants
        public static readonly String FennoLinAppFileName = "DraleRel.exe";
        public static readonly String FennoLinAppName = "DraleRel";
        /// <summary>
        /// Recomputed on every read, not cached. When an entry assembly exists, it reports that
        /// assembly's version and not the version of the assembly defining Constants.
        /// </summary>
        public static String AppVersion
        {
            get { return (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(Constants).Assembly).GetName().Version.ToString(); }
        }
        /// <summary>
        /// The updater pair follows the same pattern: the file name with .exe, and the name without
        /// it.
        /// </summary>
        public static readonly String EvlaNexAppFileName = "DraleRelUpdater.exe";
        public static readonly String EvlaNexAppName = "DraleRelUpdater";
        public static readonly String FennoLinGotToWebsiteForKey = "Please go to www.vendor.example to get your activation key";
        /// <summary>
        /// This message contains the UPGRADE_URL address as literal text, so changing UPGRADE_URL
        /// does not change it.
        /// </summary>
        public static readonly String FennoLinGotToWebsiteForUpgrade = "Please go to https://product.example/update/";
        /// <summary>
        /// An executable name only, with no folder.
        /// </summary>
        public static readonly String BUG_REPORT_APP = "PelroVo.exe";


        /// <summary>
        /// A file name without a folder; where the file lives is decided by the code that opens it.
        /// </summary>
        public const String COOKIE_EXCLUSION_LIST = "excludedcookies.dat";

        /// <summary>
        /// The discount addresses are const, unlike the static readonly addresses above, so a new
        /// value reaches other assemblies only after they are recompiled.
        /// </summary>
        public const String DISCOUNT_50_URL = "https://product.example/discount/";
        public const String DISCOUNT_60_URL = "https://product.example/discount60/";
        public const String DISCOUNT_25_URL = "https://product.example/special/";
        public const String DISCOUNT_50_BLACK_FRIDAY_SALE_URL = "https://product.example/black-friday-sale/";
        public const String DISCOUNT_25_SHREDDING_URL = "https://product.example/claim-25-off/";
        public const String DISCOUNT_25_INTERMEDIATE_URL = "https://product.example/update-offer/";
        public const String DISCOUNT_75_10000_ISSUES_URL = "https://product.example/exclusive-offer/";
        public const String DISCOUNT_50_SPYWARE_URL = "https://product.example/special-offer/";

        public const String GA4_MEASUREMENT_ID = "<GA4_MEASUREMENT_ID>";
        public const String GA4_API_SECRET = "<GA4_API_SECRET>";
        /// <summary>
        /// The Google Analytics Measurement Protocol collect endpoint takes the measurement ID and
        /// API secret above as its measurement_id and api_secret query parameters.
        /// </summary>
        public const String GA4_BASE_URL = "https://www.google-analytics.com/mp/collect";

        /// <summary>
        /// Holds the same address as the single entry of SUBSCRIPTION_BASE_POST_URLs, declared
        /// separately.
        /// </summary>
        public const String SUBSCRIPTION_URL_BASE_POST = "https://vendor.example/buy/functions/getSubscription/fennolin.php";
        public const String REG_URL_BASE = "http://registration.vendor.example/fennolin/";
        public const String AUTH_SCRIPT = "auth.php";
        public const String AUTH_HDD_SCRIPT = "authhddplus.php";
        public const String UPDATE_CHECK_URL_BASE = "http://registration.vendor.example/fennolin/";
        public const String UPDATE_CHECK_FILE = "updates.ini";

        #region Start Page Guard Notes

        /// <summary>
        /// Each note is a verbatim string, so line breaks and blank lines stay exactly as typed and
        /// backslashes need no escaping. Most notes end with an "(Action taken: ...)" paragraph
        /// saying what fixing the item does; DownloadedProgramFiles and IEProtocols have no such
        /// paragraph.
        /// </summary>
        public const String O17 =
            @"Windows uses several registry values as a help to resolve domain names into IP addresses. Hijacking these values can cause all programs that use the Internet to redirect to other pages to seemingly unknown reasons.

New version of Lop.com use this method, together with a (huge) list of cryptic domains.

(Action taken: Registry value is deleted.)";

        public const String SharedTaskScheduler =
            @"This item corresponds to files being loaded through the SharedTaskScheduler registry value. The entries in this registry run automatically when you start Windows.

(Action taken: Registry value is deleted.)";

        public const String ShellObjectDelayLoad =
            @"These files are loaded automatically by Explorer.exe when your computer starts. Because Explorer.exe is the shell for your computer, it will always start, thus always loading the files under this key. These files are therefore loaded early in the startup process before any human intervention occurs.

(Action taken: Registry value is deleted.)";

        /// <summary>
        /// The only note with two action lines, one for each of the two loading mechanisms it
        /// describes.
        /// </summary>
        public const String AppInit_DLLs =
            @"Files specified in the AppInit_DLLs registry value are loaded very early in Windows startup and stay in memory until system shutdown. This way of loading a .DLL file is hardly ever used, except by trojans.

The Winlogon notify registry subkeys load DLL files into memory at about the same point in the boot process, keeping them loaded into memory until the session ends. Apart from several Windows components, the programs VX2, ABetterInternet and Look2Me use this registry key. Since both methods ensure the DLL stays loaded in memory the entire time, fixing this won't help if the DLL puts back the registry value or key immediatly. In such cases, the use of the """"Delete file on reboot"""" function is recommended to first delete the file.

(Action taken for AppInit_DLLs: Registry value is cleared, but not deleted.)
(Action taken for Winlogon Notify: Registry key is deleted.)";

        public const String IEUserStyleSheet =
            @"IE has an option to use a user-defined stylesheet for all pages instead of the default one, to enable handicapped users to better view the pages. An especially vile hijacking method made by Datanotary has surfaced, which overwrites any stylesheet the user has setup and replaces it with one that causes popups, as well as a system slowdown when typing or loading pages with many pictures.

(Action taken: Registry value is deleted.)";

        public const String IETrustedZone =
            @"The Internet Explorer Trusted Zone is a list of websites trusted by Internet Explorer. Whenever the browser tries to access that specific website, access will always be granted. Some malware place themselves on the Trusted Zones to allow the user to access their websites and sometimes get infected without any warnings.

(Action taken: Registry key is deleted.)";

        public const String ResetWebSettings =
            @"The web settings used by default in Internet Explorer might have been hijacked if you see this item. Unless the new values have been set by your system administrator and/or computer supervisor, it is recommended that you fix this issue.

(Action taken: INI entry is reverted to original value.)";

        public const String DefaultPrefixHijack =
            @"The default prefix in Internet Explorer tells the browser what address it should automatically go to. If this is hijacked, you are probably misdirected in Internet Explorer whenever you try to access a legitimate website.

(Action taken: The setting is restored to its original value.)";

        public const String OptionsGroup =
            @"The options in the """"Advanced tab"""" of MISE options are stored in the Registry, and extra options can be added easily by creating Registry keys. Very rarely, spyware/hijackers add their own options there which are hard to remove. E.g. CommonName adds a section """"CommonName"""" with a few options.

(Action taken: Registry key is deleted, with everything in it.)";

        public const String RegToolsDisabled =
            @"The registry editing tools have been disabled. This was done either by your system administrator, or by a third-party program to prevent you from accessing your system registry.

(Action taken: Registry value is deleted.)";

        public const String AdminLockDown =
            @"Disabling of the """"Internet Options"""" menu entry in the """"Tools"""" menu of IE is done by using Windows Policies. Normally used by administrators to restrict their users, it can be used by hijackers to prevent access to the """"Internet Options"""" window.

StartPage Guard also uses policies to restrict homepage changes, done by hijackers.

(Action taken: Registry value is deleted.)";

        public const String INetCpl =
            @"The INETCPL.CPL is a Control Panel applet that allows your Internet settings to be configued in Control Panel. If this is present, it means that it is possible that a third-party program is trying to prevent you from changing your Internet settings.

(Action taken: The entry is deleted from the CONTROL.INI file.)";

        public const String InfoShellProblem =
            @"The shell items are executed whenever Windows boots. They may be either required hardware drivers, or malware applications.

(Action taken: Item is replaced with original setting)";

        public const String RegValueCreated =
            @"A registry value that has been created and is not present in the default Windows install nor needed, possibly resulting in a changed IE search page, start page, search bar page or search assistant.

(Action taken: Registry value is deleted.)";

        public const String RegValueChanged =
            @"A registry value that has been changed from the default, resulting in a changed IE search page, start page, search bar page or search assistant.

(Action taken: Item is replaced with original setting)";

        public const String BrowserHelperObject =
            @"A BHO (Browser Helper Object) is a specially crafted program that integrates into IE, and has virtually unlimited access rights on your system. Though BHO's can be helpful (like the Google Toolbar), hijackers often use them for malicious purposes such as tracking your online behaviour, displaying popup ads, etc.
(Action taken: Registry key and CLSID key are deleted, BHO DLL file is deleted)";

        public const String IE_Toolbar =
            @"IE toolbars are part of BHOs (Browser Helper Objects) like the Google IE_Toolbar that are helpful, but can also be annoying and malicious by tracking your behaviour and displaying popup ads.

(Action taken: Registry value is deleted.)";

        public const String ExtraItemsInContextMenu =
            @"Extra items in the context (right-click) menu can prove helpful or annoying. Some recent hijackers add an item to the context menu. The MSIE PowerTweaks Web Accessory adds several useful items, among which ""Highlight"", ""Zoom In/Out"", ""Links List"", ""Images List"" and ""Web Search"".

(Action taken: Registry key is deleted.)";

        public const String ExtraItemsInTools =
            @"Extra items in the MSIE """"Tools"""" menu and extra buttons in the main toolbar are usually present as branding (Del Home button) or after system updates (MSN Messenger button) and rarely by hijackers. The MSIE PowerTweaks Web Accessory adds two menu items, being ""Add site to Trusted Zone"" and ""Add site to Restricted Zone"".

(Action taken: Registry value is deleted.)";

        public const String IE_Plugin =
            @"IE plugins handle file types that are not supported by MSIE. Common IE_Plugins handle Macromedia Flash, Acrobat PDF documents and Windows Media formats, enabling the browser to open these itself instead of launching a separate program. When hijackers or spyware add IE_Plugins for their filetypes, the danger exists that they get reinstalled if everything except the plugin has been removed, and the browser opens such a file.

(Action taken: Registry value is deleted and file is removed.)";

        public const String DownloadedProgramFiles =
            @"The Downloaded Program Files (DownloadedProgramFiles) folder on your Windows base folder holds various types of programs that were downloaded from the Internet. These programs are loaded whenever Internet Explorer is active. Legitimate examples are the Java VM, Microsoft XML Parser and the Google toolbar. Unfortunately, due to the lack of security of IE, malicious sites let IE automatically download porn dialers, bogus plugins, ActiveX Objects etc. to this folder, which haunt you with popups, huge phone bills, random crashes, browser hijackings and whatnot.";

        public const String IEProtocols =
            @"A protocol is a """"language"""" Windows uses to """"talk"""" to programs, servers or itself. Webservers use the """"http:"""" protocol, FTP servers use the """"ftp:"""" protocol, Windows Explorer uses the """"file:"""" protocol. Introducing a new protocol to Windows or changing an existing one can burrow deep into how Windows handles files.

CommonName and Lop.com both register a new protocol when installed (cn: and ayb:).

The filters are content types accepted by Internet Explorer (and internally by Windows). If a filter exists for a content type, it passes through the file handling that content type first. Several variants of the CWS trojan add a text/html and text/plain filters, allowing them to hook all of the webpage content passed through Internet Explorer.";

        /// <summary>
        /// The example command lines keep their single backslashes because the string is verbatim.
        /// </summary>
        public const String RunEntries =
            @"This part of the scan checks for several suspicious entries that autoload when Windows starts. Autoloading entries can load a Registry script, VB script or Javascript file, possibly causing the IE start page, search page, search bar and search assistant to revert back to a hijacker""""s page after a system reboot. Also, a DLL file can be loaded that can hook several parts of your system.

Infected examples:

regedit c:\windows\system\sp.tmp /s
KERNEL32.VBS
c:\windows\temp\install.js
rundll32 C:\Program Files\NewDotNet\newdotnet4_5.dll,NewDotNetStartup

(Action taken: Registry value is deleted.)";

        /// <summary>
        /// The only note whose action says a reboot is required.
        /// </summary>
        public const String Services =
            @"The """"Services"""" in Windows 10/7/NT 4/2000/XP/2003 are a special type of programs that are essential to the system and are required for proper functioning of the system. Service processes are started before the user logs in and are protected by Windows. They can only be stopped from the services dialog in Administrative Tools window.

Malware that registers itself also as a service is also harder to kill.

(Action taken: service is disabled and stopped. Reboot is required.)";

        #endregion
        #region Startup Manager Notes
        /// <summary>
        /// The one mutable field in the class. It starts as true and can be reassigned by any code,
        /// so its value at any moment reflects the last write and not this declaration.
        /// </summary>
        public static bool APP_IDLE = true;
        #endregion
        #region App Injection

        /// <summary>
        /// An address in the net.pipe scheme used by the WCF named pipe transport, which accepts
        /// only connections from the same machine. Both ends must use this exact string.
        /// </summary>
        public const String PIPE_NAME = @"net.pipe://localhost/brivenor-pipe-97b02356-9684-4389-b38b-51ad165604f1";
        /// <summary>
        /// Kept separate from PIPE_NAME, so how the endpoint name and the address are combined is
        /// decided by the code that uses them.
        /// </summary>
        public const String PIPE_NAME_ENDPOINT = "belvarex";
        
        public const String APP_FOLDER = "DraleRel";
        /// <summary>
        /// A file name without a folder, like COOKIE_EXCLUSION_LIST.
        /// </summary>
        public const String DRIVERS_FILE = "ddata.bin";

        #endregion
        
        #region Security Key Util
        /// <summary>
        /// Declared const, so the value is copied into every assembly that references it at compile
        /// time, and changing it requires rebuilding them.
        /// </summary>
        public const String STORAGE_KEY = "<STORAGE_KEY>";
        public const String STORAGE_IV = "<STORAGE_IV>";
        #endregion
    }
}
