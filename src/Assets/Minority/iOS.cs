/*
 * Static wrapper over native functions linked into the iOS player, covering guest key storage,
 * localized strings, logging, mail and SMS popups, badge, bundle data, clipboard and music state.
 * Every public method of the iOS class first checks that the app runs as an iPhone player and only
 * then calls its matching extern function. On other platforms each one returns false or an empty
 * string, does nothing, or writes to the Unity console instead. The class keeps no state between
 * calls, so its methods can be called in any order.
 */
using UnityEngine;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Minority
{
   public class AssertionFailedException : Exception
   {
      public AssertionFailedException()
      {
      }

      public AssertionFailedException(string s)
        : base(s)
      {
      }
   }
   
   public class iOS
   {
      /// <summary>
      /// The same value sets the StringBuilder capacity and is passed as the length argument, so
      /// both sides agree on a buffer of 1024 characters.
      /// </summary>
      private const int kMaxLocLenght = 1024;

      /// <summary>
      /// "__Internal" binds to symbols linked statically into the app binary, so these imports only
      /// resolve in an iOS build; that is why every wrapper below checks the platform first.
      /// </summary>
      [DllImport("__Internal")]
      private static extern bool External_HasGuestServiceKey();

      [DllImport("__Internal")]
      private static extern string External_GetGuestServiceKey();

      [DllImport("__Internal")]
      private static extern void External_SetGuestServiceKey(string in_key);

      [DllImport("__Internal")]
      private static extern void External_DeleteGuestServiceKey();

      /// <summary>
      /// The StringBuilder is marshaled as a writable character buffer that the native side fills,
      /// and the bool result reports whether it wrote a value.
      /// </summary>
      [DllImport("__Internal")]
      private static extern bool External_NSLocalizedString(string in_key, string in_default, int in_length, StringBuilder out_str);

      [DllImport("__Internal")]
      private static extern void External_NSLog(string in_message);

      /// <summary>
      /// CharSet.Unicode passes subject and body as UTF-16, unlike the default ANSI marshaling used
      /// by the other imports.
      /// </summary>
      [DllImport("__Internal", CharSet = CharSet.Unicode)]
      private static extern void External_ShowEmailPopup(string in_subject, string in_body);

      [DllImport("__Internal", CharSet = CharSet.Unicode)]
      private static extern void External_ShowSMSPopup(string in_body);

      [DllImport("__Internal")]
      private static extern void External_SetIconBadgeNumber(int in_number);

      [DllImport("__Internal")]
      private static extern string External_GetBundleVersion();

      [DllImport("__Internal")]
      private static extern string External_GetBundleIdentifier();

      [DllImport("__Internal")]
      private static extern void External_CopyToClipboard(string in_string);

      [DllImport("__Internal")]
      private static extern void External_UserDidSignificantEvent();

      [DllImport("__Internal")]
      private static extern string External_PasteFromClipboard();

      [DllImport("__Internal")]
      private static extern bool External_IsUserMusicPlaying();
	
	   [DllImport("__Internal")]
	   private static extern void External_OpenAppStore();
		
      public static bool HasGuestServiceKey()
      {
        // Without this guard the editor and other platforms would try to call a native symbol that
        // does not exist there.
        if (Application.platform == RuntimePlatform.IPhonePlayer)
          return External_HasGuestServiceKey();
        return false;
      }
      
      public static string GetGuestServiceKey()
      {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
          return External_GetGuestServiceKey();
        return string.Empty;
      }
      
      public static void SetGuestServiceKey(string in_key)
      {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
          External_SetGuestServiceKey(in_key);
      }
      
      public static void DeleteGuestServiceKey()
      {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
          External_DeleteGuestServiceKey();
      }

      /// <summary>
      /// Off iOS, or when the native call returns false, this yields an empty string, not
      /// in_default; in_default is only handed to the native lookup.
      /// </summary>
      public static string NSLocalizedString(string in_key, string in_default)
      {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
          StringBuilder sb = new StringBuilder(kMaxLocLenght);
          // Only a true result means the buffer holds a value; otherwise the code falls through to
          // the empty string below.
          if (External_NSLocalizedString(in_key, in_default, kMaxLocLenght, sb))
            return sb.ToString();
        }
        return string.Empty;
      }

      /// <summary>
      /// Falls back to Debug.Log so messages still show up in the Unity console outside an iOS
      /// build.
      /// </summary>
      public static void NSLog(string in_message)
      {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
          External_NSLog(in_message);
        else
          Debug.Log(in_message);
      }

      public static void ShowEmailPopup(string in_subject, string in_body)
      {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
          External_ShowEmailPopup(in_subject, in_body);
        else
        {
          // Off device, the popup is simulated by three console lines holding a label, the subject
          // and the body.
          Debug.Log("DoShowEmailPopup");
          Debug.Log("\t\tSubject: " + in_subject);
          Debug.Log("\t\tBody: " + in_body);
        }
      }

      public static void ShowSMSPopup(string in_body)
      {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
          External_ShowSMSPopup(in_body);
        else
        {
          Debug.Log("DoShowSMSPopup");
          Debug.Log("\t\tBody: " + in_body);
        }
      }

      public static void SetIconBadgeNumber(int in_number)
      {
        // Off iOS the badge number is silently ignored.
        if (Application.platform == RuntimePlatform.IPhonePlayer)
          External_SetIconBadgeNumber (in_number);
      }

      public static string GetBundleVersion()
      {
        // Callers get an empty string both off iOS and for an empty native value, and cannot tell
        // the two cases apart.
        if (Application.platform == RuntimePlatform.IPhonePlayer)
          return External_GetBundleVersion ();
        return string.Empty;
      }
      
      public static string GetBundleIdentifier()
      {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
          return External_GetBundleIdentifier ();
        return string.Empty;
      }

      public static void CopyToClipboard(string in_string)
      {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
          External_CopyToClipboard (in_string);
      }

      public static void UserDidSignificantEvent()
      {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
          External_UserDidSignificantEvent();
      }

      public static string PasteFromClipboard()
      {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
          return External_PasteFromClipboard ();
		  
        // Off iOS, pasting always gives an empty string, and copying above is a no-op.
        return string.Empty;
      }
      
      public static bool IsUserMusicPlaying()
      {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
          return External_IsUserMusicPlaying ();
        
        // Off iOS this reports no music playing.
        return false;
      }
	  
	   public static void OpenAppStore()
	   {
	      if (Application.platform == RuntimePlatform.IPhonePlayer)
	         External_OpenAppStore ();
	   }
   }
}
