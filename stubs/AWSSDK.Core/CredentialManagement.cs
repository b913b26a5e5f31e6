// Stands in for Amazon.Runtime.CredentialManagement of the AWSSDK.Core package: the profiles of
// the shared credentials file (INI sections with aws_access_key_id, aws_secret_access_key and
// aws_session_token) and the factory that turns a profile into credentials.
using System;
using System.Collections.Generic;
using System.IO;

namespace Amazon.Runtime.CredentialManagement
{
    public class CredentialProfile
    {
        /// <summary>
        /// Takes the settings as a dictionary in this stub; in the SDK, the constructor and Options
        /// use CredentialProfileOptions, with typed properties such as AccessKey.
        /// </summary>
        public CredentialProfile(string name, IDictionary<string, string> options)
        {
            Name = name;
            Options = options;
        }

        public string Name { get; private set; }

        /// <summary>
        /// The profile's settings by lower-case key, e.g. aws_access_key_id.
        /// </summary>
        public IDictionary<string, string> Options { get; private set; }
    }

    public class CredentialProfileStoreChain
    {
        /// <summary>
        /// AWS_SHARED_CREDENTIALS_FILE, else ~/.aws/credentials.
        /// </summary>
        public CredentialProfileStoreChain()
            : this(null)
        {
        }

        public CredentialProfileStoreChain(string profilesLocation)
        {
            if (string.IsNullOrEmpty(profilesLocation))
            {
                profilesLocation = Environment.GetEnvironmentVariable("AWS_SHARED_CREDENTIALS_FILE");
            }
            if (string.IsNullOrEmpty(profilesLocation))
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                profilesLocation = Path.Combine(home, ".aws", "credentials");
            }
            ProfilesLocation = profilesLocation;
        }

        public string ProfilesLocation { get; private set; }

        public bool TryGetProfile(string profileName, out CredentialProfile profile)
        {
            profile = null;
            // Only the shared credentials file is read in this stub; on Windows the SDK's chain
            // also searches the SDK's own encrypted profile store.
            if (string.IsNullOrEmpty(profileName) || !File.Exists(ProfilesLocation))
            {
                return false;
            }
            Dictionary<string, string> section = null;
            foreach (var rawLine in File.ReadAllLines(ProfilesLocation))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var name = line.Substring(1, line.Length - 2).Trim();
                    section = null;
                    if (name == profileName)
                    {
                        section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        profile = new CredentialProfile(name, section);
                    }
                    continue;
                }
                var equals = line.IndexOf('=');
                if (section != null && equals > 0)
                {
                    section[line.Substring(0, equals).Trim().ToLowerInvariant()] = line.Substring(equals + 1).Trim();
                }
            }
            return profile != null;
        }
    }

    public static class AWSCredentialsFactory
    {
        /// <summary>
        /// False when the profile has no access key id and secret key.
        /// </summary>
        public static bool TryGetAWSCredentials(CredentialProfile profile, CredentialProfileStoreChain profileSource, out AWSCredentials credentials)
        {
            credentials = null;
            string accessKey, secretKey, token;
            // Only a plain key pair is supported here: profiles that the SDK turns into
            // credentials through role_arn, credential_process or SSO settings give false in this
            // stub.
            if (profile == null || !profile.Options.TryGetValue("aws_access_key_id", out accessKey) || !profile.Options.TryGetValue("aws_secret_access_key", out secretKey)
                || string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(secretKey))
            {
                return false;
            }
            profile.Options.TryGetValue("aws_session_token", out token);
            credentials = new SessionAWSCredentials(accessKey, secretKey, string.IsNullOrEmpty(token) ? null : token);
            return true;
        }
    }
}
