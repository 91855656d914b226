/*
 * Holds a parsed update manifest, whose data contract maps the JSON keys nextVersion,
 * downloadFilename and downloadSHA1, and answers two questions from it. GetUpdateForVersion hands
 * out the download details whenever the manifest names a version string that differs from the
 * current one. CompareCurrentVersionToManifest parses both versions into three numeric parts and
 * orders them through IsFirstGreaterThanSecond, falling back to plain string equality when parsing
 * fails.
 */
using System;
using System.Runtime.Serialization;

namespace Core
{
   public class ManifestHandler
   {
      public const string ManifestFilename = "manifest.json";
      public string rawText;

      /// <summary>
      /// Describes the current version relative to the manifest's NextVersion.
      /// </summary>
      public enum IsNewer
      {
         Error,
         SameVersion,
         NewerThanManifest,
         OlderThanManifest,
         NotEqual
      }

      public enum versionCompare
      {
         Error,
         SameVersion,
         SecondVersionGreater,
         FirstVersionGreater,
         NotEqual
      }

      /// <summary>
      /// May be null; GetUpdateForVersion checks for that, and CompareCurrentVersionToManifest
      /// returns Error for it.
      /// </summary>
      readonly Manifest _manifest;

      //create data contract
      [DataContract]
      public class Manifest
      {
         [DataMember(Name = "nextVersion")]
         public string NextVersion { get; set; }
         [DataMember(Name = "downloadFilename")]
         public string DownloadFilename { get; set; }
         [DataMember(Name = "downloadSHA1")]
         public string DownloadSHA1 { get; set; }
      }

      public ManifestHandler(Manifest manifest)
      {
         _manifest = manifest;
      }

      /// <summary>
      /// The outputs are cleared to null first, so callers get nulls on every false return. The
      /// comparison is exact string equality, so any different version, even a lower one, yields
      /// true: current 2.1.0 with next 2.0.5 returns true. The checksum is passed on unchecked and
      /// may be null or empty.
      /// </summary>
      public bool GetUpdateForVersion(string currentVersion, out string nextVersion, out string fileToDownload, out string checksum)
      {
         nextVersion = null;
         fileToDownload = null;
         checksum = null;
         if (_manifest == null)
            return false;

         if (String.IsNullOrEmpty(_manifest.NextVersion)
            || String.IsNullOrEmpty(_manifest.DownloadFilename))
         {
            return false;
         }

         if (currentVersion == _manifest.NextVersion)
         {
            return false;
         }

         nextVersion = _manifest.NextVersion;
         fileToDownload = _manifest.DownloadFilename;
         checksum = _manifest.DownloadSHA1;

         return true;
      }

      /// <summary>
      /// Compares two version numbers part by part
      /// </summary>
      /// <param name="first"></param>
      /// <param name="second"></param>
      /// <returns></returns>
      public static versionCompare IsFirstGreaterThanSecond(uint[] first, uint[] second)
      {
         // first and second must be the same format
         if (first.Length != second.Length)
            throw new ArgumentException("incompatible version numbers; formats differ");

         // Starts as SameVersion and keeps that only if every part matches, because the first
         // differing part decides. Example: [1,2,0] against [1,10,0] stops at index 1 with 2 < 10
         // and returns SecondVersionGreater.
         versionCompare retval = versionCompare.SameVersion;
         for (int i = 0; i < first.Length; ++i)
         {
            if (first[i] < second[i])
            {
               retval = versionCompare.SecondVersionGreater;
               break;
            }
            else if (first[i] > second[i])
            {
               retval = versionCompare.FirstVersionGreater;
               break;
            }
         }

         return retval;
      }

      public IsNewer CompareCurrentVersionToManifest(string currentVersion)
      {
         uint[] currentVersionParts, manifestVersion;
         try
         {
            string[] manifestParsed = _manifest.NextVersion.Split(new char[] { '.' });
            // The manifest version must have exactly three parts; a wrong count returns Error
            // directly rather than falling back to string comparison.
            if (manifestParsed.Length != 3)
               return IsNewer.Error;

            // convert to ints
            manifestVersion = new uint[] { uint.Parse(manifestParsed[0]), uint.Parse(manifestParsed[1]), uint.Parse(manifestParsed[2]) };

            // for the current version, allow more than three parts.  we might have a 'SP' part
            string[] currentParsed = currentVersion.Split(new char[] { '.' });
            if (currentParsed.Length < 3)
               return IsNewer.Error;

            // first the version
            currentVersionParts = new uint[]{
                                        uint.Parse(currentParsed[0]), uint.Parse(currentParsed[1]),
                                        uint.Parse(currentParsed[2]) };
         }
         catch (Exception)
         {
            // Reached for a null manifest, where reading NextVersion throws, or when any part is
            // not a valid uint, such as 1.2.beta or a negative number. Example: 1.2.beta against
            // 1.2.beta gives SameVersion, and against 1.2.gamma gives NotEqual.
            if (_manifest == null)
               return IsNewer.Error;
            // can't parse version numbers.  old style version numbers just compare inequality
            return currentVersion == _manifest.NextVersion ? IsNewer.SameVersion : IsNewer.NotEqual;
         }

         // The manifest version is passed first, so FirstVersionGreater means the manifest is
         // ahead: manifest 2.0.0 against current 1.9.9 maps to OlderThanManifest.
         versionCompare vc = IsFirstGreaterThanSecond(manifestVersion, currentVersionParts);
         IsNewer retval = IsNewer.Error;
         switch (vc)
         {
            case versionCompare.FirstVersionGreater:
               retval = IsNewer.OlderThanManifest;
               break;
            case versionCompare.SecondVersionGreater:
               retval = IsNewer.NewerThanManifest;
               break;
            case versionCompare.SameVersion:
               retval = IsNewer.SameVersion;
               break;
            case versionCompare.NotEqual:
               retval = IsNewer.NotEqual;
               break;
            default:
               retval = IsNewer.Error;
               break;
         }

         return retval;
      }
   }
}
