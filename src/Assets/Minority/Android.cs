/*
 * Every public method tests IsAndroid before anything else, and only inside that branch touches
 * the Plugin property, so the AndroidJavaClass is created on the first Android call and reused
 * after that. On Android each call forwards its arguments to the Java static method named in the
 * call; only the notification delay is converted, from seconds to milliseconds. Off Android the
 * methods fall back to a Resources lookup, empty strings, debug logs or Application.Quit.
 */
using UnityEngine;

namespace Minority
{
    // The game's bridge to its Java plug-in on Android. On other players the calls do nothing and the
    // queries answer empty, as iOS does off the iPhone; the version name is then the standalone build's,
    // and leaving for the launcher quits.
    public static class Android
    {
        /// <summary>
        /// Fully qualified Java class whose static methods are invoked; it must match the plug-in's
        /// package and class exactly.
        /// </summary>
        private const string PluginClassName = "com.minority.android.MinorityAndroid";
        /// <summary>
        /// Resources-relative path, without extension, of the prefab carrying ExtraVersionInfo for
        /// non-Android builds.
        /// </summary>
        private const string StandaloneVersionInfoPath = "Prefabs/Temp/VersionInfo";

        /// <summary>
        /// Cached handle to the Java class, null until Plugin is first read.
        /// </summary>
        private static AndroidJavaClass plugin;

        private static AndroidJavaClass Plugin
        {
            get
            {
                if (plugin == null)
                {
                    // Built once; later calls reuse the same handle.
                    plugin = new AndroidJavaClass(PluginClassName);
                }
                return plugin;
            }
        }

        private static bool IsAndroid
        {
            // In the Unity Editor this is false even when the build target is Android, so the
            // editor runs the non-Android fallbacks.
            get { return Application.platform == RuntimePlatform.Android; }
        }

        public static string GetVersionName()
        {
            if (IsAndroid)
            {
                return Plugin.CallStatic<string>("getVersionName");
            }

            // A missing prefab, or a prefab without an ExtraVersionInfo component, makes the
            // result an empty string rather than an error.
            GameObject versionInfoObject = Resources.Load(StandaloneVersionInfoPath) as GameObject;
            ExtraVersionInfo versionInfo = (versionInfoObject != null) ? versionInfoObject.GetComponent<ExtraVersionInfo>() : null;
            return (versionInfo != null) ? versionInfo.bundleVersion : string.Empty;
        }

        public static string GetPackageName()
        {
            if (IsAndroid)
            {
                return Plugin.CallStatic<string>("getPackageName");
            }
            return string.Empty;
        }

        public static void InitAndroidAppirater()
        {
            if (IsAndroid)
            {
                Plugin.CallStatic("initAppirater");
            }
        }

        public static void UserDidSignificantEvent()
        {
            if (IsAndroid)
            {
                Plugin.CallStatic("userDidSignificantEvent");
            }
        }

        public static void ScheduleLocalNotification(float in_delaySeconds, string in_title, string in_message)
        {
            if (IsAndroid)
            {
                // The delay becomes whole milliseconds, truncated toward zero: 2.5 s is sent as
                // 2500, and 0.0004 s as 0.
                Plugin.CallStatic("scheduleLocalNotification", (long)(in_delaySeconds * 1000f), in_title, in_message);
            }
        }

        public static void CancelLocalNotification()
        {
            if (IsAndroid)
            {
                Plugin.CallStatic("cancelLocalNotification");
            }
        }

        public static void ShowEmailPopup(string in_subject, string in_body)
        {
            if (IsAndroid)
            {
                Plugin.CallStatic("showEmailPopup", in_subject, in_body);
            }
            else
            {
                // Off Android the popup is not shown; its subject and body only go to the log.
                Debug.Log("DoShowEmailPopup");
                Debug.Log("\t\tSubject: " + in_subject);
                Debug.Log("\t\tBody: " + in_body);
            }
        }

        public static void ShowSMSPopup(string in_body)
        {
            if (IsAndroid)
            {
                Plugin.CallStatic("showSMSPopup", in_body);
            }
            else
            {
                // Off Android the message body only goes to the log.
                Debug.Log("DoShowSMSPopup");
                Debug.Log("\t\tBody: " + in_body);
            }
        }

        public static void OpenPlayStore()
        {
            if (IsAndroid)
            {
                Plugin.CallStatic("openPlayStore");
            }
        }

        public static void NavigateToLauncher()
        {
            if (IsAndroid)
            {
                Plugin.CallStatic("navigateToLauncher");
            }
            else
            {
                // Application.Quit is ignored while playing in the Unity Editor, so there this
                // call has no effect.
                Application.Quit();
            }
        }
    }
}
