using System;
using System.Text;
using System.Security.Principal;
using System.Security.Cryptography;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace Core
{
    public class Identity
    {
      /// <summary>
      /// The values follow the Win32 EXTENDED_NAME_FORMAT numbering passed to
      /// GetComputerObjectName.
      /// </summary>
      public enum ExtendedNameFormat { Unknown = 0, FullyQualifiedDN = 1, SamCompatible = 2, Display = 3, UniqueId = 6, Canonical = 7, UserPrincipal = 8, CanonicalEx = 9, ServicePrincipal = 10, DnsDomain = 12 }

      /// <summary>
      /// Mirrors the NETSETUP_JOIN_STATUS values returned by NetGetJoinInformation.
      /// </summary>
      public enum NetJoinStatus { Unknown = 0, Unjoined = 1, Workgroup = 2, Domain = 3 }

      private enum Winerr : uint { Success = 0, InsufficientBuffer = 122, MoreData = 234 }

      [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
      static extern int NetGetJoinInformation(string server, out IntPtr domain, out NetJoinStatus status);

      [DllImport("netapi32.dll", SetLastError = true)]
      static extern int NetApiBufferFree(IntPtr buffer);

      [DllImport("Secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
      static extern bool GetComputerObjectName(ExtendedNameFormat fmt, StringBuilder nameBuffer, ref UInt32 bufsize);

      [DllImport("Kernel32.dll")]
      static extern Winerr GetLastError();

      /// <summary>
      /// Binds to the directory object by SID and returns its GUID as a string. Returns null when
      /// the bind or the read fails, except that a COMException with error code -2147016656 returns
      /// an empty string, so callers can tell that case from other failures. The entry is disposed
      /// on every path.
      /// </summary>
      public static string GetUserGuidFromActiveDirectory(string userSid)
      {
        DirectoryEntry directoryEntry = new DirectoryEntry("LDAP://<SID=" + userSid + ">");
        string result = null;
        try
        {
          // Reading NativeObject forces the lazy bind, so lookup failures surface here as
          // exceptions.
          if (directoryEntry.NativeObject != null && directoryEntry != null)
          {
            result = directoryEntry.Guid.ToString();
          }
        }
        catch (COMException ex)
        {
          if (ex.ErrorCode == -2147016656)
          {
            result = string.Empty;
          }
        }
        catch (Exception)
        {
        }
        finally
        {
          directoryEntry.Dispose();
        }
        return result;
      }

      /// <summary>
      /// Asks the local machine (null server) for its join name and state. On a zero result, the
      /// name is copied into a managed string and the native buffer is released with
      /// NetApiBufferFree. On a non-zero result the method returns an empty string.
      /// </summary>
      public static string GetDomain(out NetJoinStatus status)
      {
          status = NetJoinStatus.Unknown;
          
          IntPtr pDomain;
          if (NetGetJoinInformation(null, out pDomain, out status) == 0)
          {
              // The copy must come before the free below, because the pointer cannot be read after
              // NetApiBufferFree.
              string domain = Marshal.PtrToStringAuto(pDomain);
              StringBuilder sb = new StringBuilder();
              sb.Append(domain);
              string retval = sb.ToString();
              NetApiBufferFree(pDomain);
              return retval;
          }
          return string.Empty;
      }

      /// <summary>
      /// Uses two calls. The first, with a null buffer, only reports the required size in
      /// secbufsize; a buffer of that many characters is then built and the call repeated. Returns
      /// an empty string when no size is reported or the second call fails.
      /// </summary>
      public static string GetComputerObjectName(ExtendedNameFormat fmt)
      {
          UInt32 secbufsize = 0;
          GetComputerObjectName(fmt, null, ref secbufsize);
          Winerr oerr = GetLastError();
          StringBuilder sb;
          if (secbufsize > 0)
          {
            sb = new StringBuilder();
            // Filling the builder with secbufsize null characters gives the native call at least
            // that much room to write into.
            sb.Insert(0, "\x00", (int)secbufsize);
            if (GetComputerObjectName(fmt, sb, ref secbufsize) == true)
            {
              return sb.ToString();
            }
          }
          return string.Empty;
      }

      /// <summary>
      /// Writes two lowercase hex digits per byte with no separators; for example, bytes 0x0A and
      /// 0xFF give "0aff".
      /// </summary>
      private static string BytesToHexString (byte[] bytes)
      {
          StringBuilder hex = new StringBuilder (bytes.Length * 2);
          foreach (byte b in bytes) {
              hex.AppendFormat ("{0:x2}", b);
          }
          return hex.ToString ();
      }

      /// <summary>
      /// Parses the string as a Guid, which throws on a malformed value, and takes its 16 bytes in
      /// Guid.ToByteArray order. It writes them as 32 lowercase hex characters and hashes the ASCII
      /// bytes of that text with MyMD5. The hash comes back as lowercase hex. Because the text is
      /// hashed rather than the raw bytes, the result depends on this exact hex form.
      /// </summary>
      public static string ObfuscateGuid(string guidstring, ILogging logger)
      {
          if (logger != null && Flags.GetFlags(logger).VeryVerboseHashCalculationUPNTracing)
              logger.LogDebug("ObfuscateGuid called with '{0}'", guidstring);

          Guid guid = new Guid(guidstring);
          byte[] ba = guid.ToByteArray();
          if (logger != null && Flags.GetFlags(logger).VeryVerboseHashCalculationUPNTracing)
              logger.LogDebug("ObfuscateGuid converted to bytes is (in hex) '{0}'", BitConverter.ToString(ba));

          string agentGuidHexString = BytesToHexString(ba);
          if (logger != null && Flags.GetFlags(logger).VeryVerboseHashCalculationUPNTracing)
              logger.LogDebug("ObfuscateGuid BytesToHexString produced '{0}'", agentGuidHexString);

          ba = Encoding.ASCII.GetBytes(agentGuidHexString);
          if (logger != null && Flags.GetFlags(logger).VeryVerboseHashCalculationUPNTracing)
              logger.LogDebug("ObfuscateGuid Encoding.ASCII.GetBytes produced '{0}'", BitConverter.ToString(ba));

          MyMD5 md5 = new MyMD5();
          byte[] hash = md5.ComputeHash(ba);
          if (logger != null && Flags.GetFlags(logger).VeryVerboseHashCalculationUPNTracing)
              logger.LogDebug("ObfuscateGuid md5.ComputeHash produced '{0}'", BitConverter.ToString(hash));

          string hashString = BytesToHexString(hash);
          if (logger != null && Flags.GetFlags(logger).VeryVerboseHashCalculationUPNTracing)
              logger.LogDebug("ObfuscateGuid BytesToHexString produced '{0}'", hashString);

          return hashString;
      }

      /// <summary>
      /// Reads the Guid value under the user's ProfileList key. Returns null when the key is
      /// missing or the value is absent, not a string, or empty.
      /// </summary>
      public static string GetUserGuidFromRegistry(string userSid)
      {
          RegistryKey metaKey = Registry.LocalMachine.OpenSubKey(
              @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + userSid);
          using (metaKey)
          {
              if (metaKey != null)
              {
                  string value = (metaKey.GetValue("Guid") as string);
                  if (!String.IsNullOrEmpty(value))
                  {
                      return value;
                  }
              }
          }
          return null;
      }

      public static string NormalizeUPN(string upnstring, ILogging logger)
      {
          string retval = upnstring.Trim().Normalize(NormalizationForm.FormD).ToUpperInvariant();
          if (logger != null && Flags.GetFlags(logger).VeryVerboseHashCalculationUPNTracing)
              logger.LogDebug("NormalizeUPN passed '{0}' and returned {1}", upnstring, retval);
          return retval;
      }

      /// <summary>
      /// Hashes the UTF-8 bytes of the string exactly as given and returns lowercase hex. Nothing
      /// here normalizes, so the same name in another case hashes differently unless it went
      /// through NormalizeUPN first.
      /// </summary>
      public static string ObfuscateUPN(string upnstring, ILogging logger)
      {
          if (logger != null && Flags.GetFlags(logger).VeryVerboseHashCalculationUPNTracing)
              logger.LogDebug("ObfuscateUPN called with '{0}'", upnstring);
          var ba = Encoding.UTF8.GetBytes(upnstring);
          if (logger != null && Flags.GetFlags(logger).VeryVerboseHashCalculationUPNTracing)
              logger.LogDebug("ObfuscateUPN converted to bytes is (in hex) '{0}'", BitConverter.ToString(ba));

          var md5 = new MyMD5();
          var hash = md5.ComputeHash(ba);
          if (logger != null && Flags.GetFlags(logger).VeryVerboseHashCalculationUPNTracing)
              logger.LogDebug("ObfuscateUPN md5.ComputeHash produced '{0}'", BitConverter.ToString(hash));

          var hashString = BytesToHexString(hash);
          if (logger != null && Flags.GetFlags(logger).VeryVerboseHashCalculationUPNTracing)
              logger.LogDebug("ObfuscateUPN BytesToHexString produced '{0}'", hashString);

          return hashString;
      }

      /// <summary>
      /// SAM names follow the same normalization rules as UPNs.
      /// </summary>
      public static string NormalizeSAM(string samstring, ILogging logger)
      {
          return NormalizeUPN(samstring, logger);
      }

      public static string ObfuscateSAM(string samstring, ILogging logger)
      {

        if (logger != null && Flags.GetFlags(logger).VeryVerboseHashCalculationUPNTracing)
              logger.LogDebug("ObfuscateSAM called with '{0}'", samstring);

          var retval = ObfuscateUPN(samstring, logger);

        if (logger != null && Flags.GetFlags(logger).VeryVerboseHashCalculationUPNTracing)
              logger.LogDebug("ObfuscateSAM BytesToHexString produced '{0}'", retval);

          return retval;
      }

      /// <summary>
      /// Finds the user of the one active terminal-services session and reads their UPN and SAM
      /// name while impersonating them. Returns false early in four cases: other than one active
      /// session, other than one disconnected session, a failed token query, or an account whose
      /// domain part equals the machine name. Otherwise it returns true when a UPN or a registry
      /// GUID was found. cachedIdentity is updated to the current SID, and the identity details are
      /// logged at info level only when that SID differs from the previous value.
      /// </summary>
      public static bool GetADUserInfo (ILogging logger, out string userGuid, out string userPrincipalName, out string samUserName, ref string cachedIdentity)
      {
          logger.LogVerbose("Entered GetADUserInfo");
        userGuid = string.Empty;
        userPrincipalName = string.Empty;
        samUserName = string.Empty;
        string userSid = string.Empty;
        bool sidOrGuidChanged = false;

        Win32SafeTokenHandle hToken = null;
        WindowsIdentity impersonatedUser = null;
        WindowsImpersonationContext context = null;
        
        try {

            logger.LogVerbose("calling  Win32TSManager.ListLocalSessions()");
            
            System.Collections.Generic.List<Win32TSManager.SessionInfo> ListOfSessions = Win32TSManager.ListLocalSessions(logger);
            
            logger.LogVerbose("returned from  Win32TSManager.ListLocalSessions()");
            
            logger.LogVerbose("returned from  Win32TSManager.ListLocalSessions() with typeof '" + ListOfSessions.GetType().ToString() + "'");

            logger.LogVerbose("returned from  Win32TSManager.ListLocalSessions() with ToString of " + ListOfSessions.ToString() + "'");
            

            logger.LogVerbose("sessions {0}", ListOfSessions.Count);
            
            int count_of_disconnected = 0;
            
            // Get the index in the session list of the active session, given that there's only ever one unambiguous user context.
            int active_session_index = -1;
            for (int i = 0; i < ListOfSessions.Count; i++) {
                logger.LogVerbose("session {0} with id {1} is status {2}", i, ListOfSessions[i].SessionID, ListOfSessions[i].State.ToString());
                
                // A second active session makes the user ambiguous, so the method gives up rather
                // than pick one.
                if (ListOfSessions[i].State == Win32TSManager.WTS_CONNECTSTATE_CLASS.WTSActive) {
                    if (active_session_index < 0) {
                        active_session_index = i;
                    } else {
                        logger.LogError("Error: more than 1 active sessions");
                        return false;
                    }
                }

                if (ListOfSessions[i].State == Win32TSManager.WTS_CONNECTSTATE_CLASS.WTSDisconnected) {
                    count_of_disconnected++;
                }
            }
            if (active_session_index < 0) {
                logger.LogVerbose("No active local user sessions");
                return false;
            }

            // Exactly one disconnected session is required; zero or several both end the lookup.
            if (count_of_disconnected != 1) {
                logger.LogWarn("Error: Can only have one disconnected session - we have {0} - not using user specific policies", count_of_disconnected);
                return false;
            }
            
            // Use Win32 interop to retrieve the user token, so that we'll have an immutable SID for the user within this session, in order to read KCD policies at user level
            if (!Win32TSManager.QueryUserToken(ListOfSessions[active_session_index].SessionID, out hToken)) 
            {
                // GetLastWin32Error is read at once, before later calls can overwrite the last
                // error.
                int win32result = Marshal.GetLastWin32Error();
                logger.LogTrace("QueryUserToken failed with error code {0} while attempting to get user token for user in session {1}", win32result, active_session_index);
                logger.LogDebug("Could not get user AD identity from system (see TRACE level logging)");
                return false;
            }

            // hToken is disposed separately in the finally, apart from this identity.
            impersonatedUser = new WindowsIdentity(hToken.DangerousGetHandle());

            logger.LogVerbose("Active user SID: {0}", impersonatedUser.User);

            if (Environment.MachineName.ToUpper() == impersonatedUser.Name.Substring(0, impersonatedUser.Name.IndexOf('\\')).ToUpper())
            {
                logger.LogVerbose("Logged-in user is a non-domain user");
                return false;
            }
            
            userSid = impersonatedUser.User.ToString();
                                                
            // Compared and stored before impersonation, so the caller's cache tracks the SID even
            // if reading the names fails afterwards.
            sidOrGuidChanged = (userSid != cachedIdentity);
            cachedIdentity = userSid;

            logger.LogVerbose("Before impersonation: {0}", WindowsIdentity.GetCurrent().Name);
            // The UPN and SAM names are read under the user's identity, then Undo restores the
            // process's own identity. If an exception cuts this short, disposing the context in
            // the finally also reverts the impersonation.
            context = impersonatedUser.Impersonate();
            logger.LogVerbose("During impersonation: {0}", WindowsIdentity.GetCurrent().Name);
            
            userPrincipalName = Win32UserInfo.GetUPN();
            samUserName = Win32UserInfo.GetSAMCompatible();
           
            context.Undo();
            logger.LogVerbose("After impersonation: {0}", WindowsIdentity.GetCurrent().Name);
          }
          catch (Exception ex) {
            logger.LogDebug("Exception occurred while determining active user AD identity: {0} ", ex.Message);
          }
          finally {
              if (context != null)
                  context.Dispose();
              if (impersonatedUser != null)
                  impersonatedUser.Dispose();
              if (hToken != null)
                hToken.Dispose();
          }
        
          // Fallback when no UPN was obtained: look up the profile GUID by SID. If that also comes
          // back empty, the SAM name is cleared as well.
          if (string.IsNullOrEmpty(userPrincipalName))
          {
              if (!string.IsNullOrEmpty(userSid))
              {
                  logger.LogDebug("falling back to using user AD GUID...");
                  userGuid = GetUserGuidFromRegistry(userSid);
                  if (userGuid == null) userGuid = string.Empty;
                  if (string.IsNullOrEmpty(userGuid))
                  {
                      samUserName = string.Empty;
                      logger.LogTrace("No AD identity found for logged-in user with SID {0}",
                          userSid);
                  }
              }
          }


          // A SAM name alone does not count; success needs a UPN or a GUID.
          bool adThingFound = !string.IsNullOrEmpty(userPrincipalName) || !string.IsNullOrEmpty(userGuid);
          if (sidOrGuidChanged && adThingFound ) {
                logger.LogTrace("Active user SID: {0}", userSid);
                if (!string.IsNullOrEmpty(samUserName))
                {
                    logger.LogInfo("Active user SAM account name: {0}", samUserName);
                }
                if (!string.IsNullOrEmpty(userPrincipalName))
                {
                    logger.LogInfo("Active user user principal name: {0}", userPrincipalName);
                }
                if (!string.IsNullOrEmpty(userGuid))
                {
                    logger.LogInfo("Active user AD Object GUID: {0}", userGuid);
                }
          }
          return adThingFound;
      }
    }
}
