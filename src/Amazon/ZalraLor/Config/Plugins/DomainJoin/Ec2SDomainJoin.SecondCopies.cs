// Second copies of Ec2SDomainJoin's members that Ec2SDomainJoin.cs holds in their fuller or
// equal form, kept as the first commit wrote them and left out of the build (see README).
// Its fields, ResolveDependencies(DomainJoinDto) and Apply now stand in Ec2SDomainJoin.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Permissions;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security;
using Amazon.DirectoryService;
using Amazon.DirectoryService.Model;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Plugins.Common.Contracts;
using Amazon.ZalraLor.Config.Plugins.Common.Dtos;
using Amazon.ZalraLor.Config.Plugins.Common.Impl;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Model;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils;
using Amazon.Runtime;
using Ec2ConfigLibrary.Utils;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin
{
    /// <summary>
    /// Renames the instance when asked and joins it to a directory domain. It uses the helper for
    /// host operations, the memento for values a rollback can restore, the Directory Service client
    /// for the computer account, and the stop policy for cancellation checkpoints.
    /// </summary>
    public class Ec2SDomainJoin : ConfigPlugin, IDisposable
    {

        /// <summary>
        /// This constructor assigns none of the four collaborators that the other constructor
        /// takes.
        /// </summary>
        public Ec2SDomainJoin()
        {
        }

        /// <summary>
        /// The instance takes ownership of the stop policy and the Directory Service client, since
        /// Dispose disposes both of them. It does not dispose the helper or the memento.
        /// </summary>
        public Ec2SDomainJoin(IDomainJoinHelper domainJoinHelper, IDomainJoinMemento domainJoinMemento, IAmazonDirectoryService amazonDirectoryServiceClient, IStopPolicy stopPolicy)
        {
            this.domainJoinMemento = domainJoinMemento;
            this.domainJoinHelper = domainJoinHelper;
            this.amazonDirectoryServiceClient = amazonDirectoryServiceClient;
            this.stopPolicy = stopPolicy;
        }

        /// <summary>
        /// This name is passed to the stop policy by RequestStop.
        /// </summary>
        public override string FriendlyName
        {
            get
            {
                return PluginName;
            }
        }

        /// <summary>
        /// Produces "EC2Config-DomainJoin/" followed by the executing assembly's file version. A
        /// null FileVersion formats as empty, which leaves only the product name and the slash.
        /// </summary>
        private string UserAgent()
        {
            var location = Assembly.GetExecutingAssembly().Location;
            var version = FileVersionInfo.GetVersionInfo(location).FileVersion;
            var productName = "EC2Config-DomainJoin";
            return string.Format("{0}/{1}", productName, version);
        }

        /// <summary>
        /// Converts the framework's soft and hard stop timeouts from seconds to TimeSpans; for
        /// example, 30 and 60 become 30 s and 60 s. ExecuteDomainJoin sees the request at its
        /// ThrowIfCancellationRequested checkpoints.
        /// </summary>
        public override void RequestStop(StopType stopType)
        {
            stopPolicy.RequestStop(FriendlyName, stopType, TimeSpan.FromSeconds(context.FrameworkMetadata.SoftStopTimeoutInSeconds), TimeSpan.FromSeconds(context.FrameworkMetadata.HardStopTimeoutInSeconds));
        }

        #region Dispose
        /// <summary>
        /// Releases the two owned collaborators only when called from Dispose. The null-conditional
        /// calls tolerate an instance built with the parameterless constructor.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                stopPolicy?.Dispose();
                amazonDirectoryServiceClient?.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime not to finalize this object, so a finalizer in a derived type does
            // not run cleanup a second time.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region join domain
        /// <summary>
        /// Saves the current domain, adapters and computer name into the memento before changing
        /// anything, so a rollback has the original values. It then chooses between nothing, a
        /// join, or a rename followed by a join. The order is: rename, network check, password,
        /// directory computer account, adapter setup and join, and DNS suffixes. A failed rename
        /// returns FAILED. Any other failure propagates as an exception.
        /// </summary>
        private void ExecuteDomainJoin(DomainJoinDto domainJoinDto, Result applyResult)
        {
            // This checkpoint comes before any reads, so a stop that is already requested aborts
            // before the memento is touched.
            stopPolicy.ThrowIfCancellationRequested();
            var currentDomainName = domainJoinHelper.GetCurrentDomainName();
            var networkAdapters = domainJoinHelper.GetNetworkAdapters();
            var currentComputerName = domainJoinHelper.GetCurrentComputerName();

            log.Info("Bookkeeping existing values...");
            domainJoinMemento.DomainName = currentDomainName;
            domainJoinMemento.NetworkAdapters = networkAdapters;
            domainJoinMemento.ComputerName = currentComputerName;
            // These flags are members, not locals, so they are reset here so that a previous
            // call's decision is not reused.
            isComputerNameChanging = false;
            isDomainChanging = false;
           
            //do computer name and domain check
            var desiredComputerName = domainJoinDto.DesiredComputerName;
            // A null or whitespace computer name means the current name is kept. The comparison
            // ignores case, so "web01" against "WEB01" is not a rename.
            if (!desiredComputerName.IsNullOrWhiteSpace())
            {
                log.Info(string.Format("Current ComputerName: {0}, Desired ComputerName: {1}", currentComputerName, desiredComputerName));
                if (!String.Equals(currentComputerName, desiredComputerName, StringComparison.OrdinalIgnoreCase))
                {
                    applyResult.ResultStandardOut += string.Format("The instance is being renamed from {0} to {1} pending reboot.{2}", 
                        currentComputerName, 
                        desiredComputerName,
                        Environment.NewLine);
                    isComputerNameChanging = true;
                }
            }
            //directory name is mandatory
            var desiredDirectoryName = domainJoinDto.DesiredDirectoryName;
            log.Info(String.Format("Current Domain: {0}, Desired Domain: {1}", currentDomainName, desiredDirectoryName));
            // The domain comparison also ignores case, so "CORP.LOCAL" against "corp.local" counts
            // as already joined.
            if (!String.Equals(currentDomainName, desiredDirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                isDomainChanging = true;
            }

            // When nothing needs to change, the result is SUCCESS with no reboot and no rollback
            // flag is set.
            if (!isComputerNameChanging && !isDomainChanging)
            {
                applyResult.Status = ResultStatus.SUCCESS;
                applyResult.ResultStandardOut += string.Format("The instance with computerName:{0} is already joined to requested domain: {1}", currentComputerName, currentDomainName);
                return;
            }

            if (isComputerNameChanging)
            {
                log.InfoFormat("The instance is being renamed from {0} to {1} pending reboot.{2}",
                               currentComputerName,
                               desiredComputerName,
                               Environment.NewLine);
                // A false return sets FAILED and replaces ResultStandardOut with the error, which
                // drops the rename message appended earlier.
                var renamed = domainJoinHelper.RenameComputer(desiredComputerName);
                if (!renamed)
                {
                    var error = string.Format("Failed to rename computer from {0} to {1}", currentComputerName, desiredComputerName);
                    log.Error(error);
                    applyResult.Status = ResultStatus.FAILED;
                    applyResult.ResultStandardOut = error;
                    return;
                }
                // The rollback flag is set only after a successful rename, so a rollback restores
                // the name only when it really changed. Forcing isDomainChanging means a join
                // follows every rename, even when the domain already matches.
                domainJoinMemento.RequireComputerNameRollback = true;
                //we need to  do domain join after computer name change 
                isDomainChanging = true;
            }
            
            // Uses the name the helper reports after any rename, not the desired name, for both
            // the computer account and the join.
            currentlySetComputerName = domainJoinHelper.GetCurrentComputerName();
            context.Log.Ec2Console(LoggingLevel.Info, "The instance is joining domain with computerName:{0}, directoryId:{1}, directoryName:{2} ...",
                                   currentlySetComputerName,
                                   domainJoinDto.DesiredDirectoryId,
                                   domainJoinDto.DesiredDirectoryName);

            log.Info("Evaluate that we can resolve the directory name.");
            // Runs before any password or account exists, so a failure here leaves nothing created
            // in the directory.
            domainJoinHelper.EvaluateNetworkEnvironment(domainJoinDto, domainJoinMemento);
            log.Info("Resolving of the directory name is successful. Proceeding with domain join operation.");

            // One password serves both CreateComputer and the host join, so the account and the
            // join use the same secret.
            var accountCreationPassword = domainJoinHelper.GeneratePassword();

            stopPolicy.ThrowIfCancellationRequested();

            // The directory account must exist before the host joins under that name.
            CreateComputer(domainJoinDto, currentlySetComputerName, accountCreationPassword);

            stopPolicy.ThrowIfCancellationRequested();

            domainJoinHelper.EvaluateNetworkAdaptersAndDomainJoin(domainJoinDto, domainJoinMemento, currentlySetComputerName, accountCreationPassword);

            //we don't want to rollback if we have come this far
            domainJoinMemento.RequireDnsIpAddressesRollback = false;

            // Writes the existing suffix list back via WMI with the joined domain added.
            SetDNSSuffixes(desiredDirectoryName);
         
            // Assigning ResultStandardOut here replaces any rename message appended earlier.
            applyResult.Status = ResultStatus.SUCCESS_AND_REBOOT;
            applyResult.ResultStandardOut = String.Format(
                "Domain join succeeded. computerName:{0} ,domain:{1}, ", currentlySetComputerName, desiredDirectoryName);
            context.Log.Ec2Console(LoggingLevel.Info, "The instance successfully joined the domain. ");
            context.Log.Ec2Console(LoggingLevel.Info, "The instance will reboot shortly for domain join to take effect.");
        }

        /// <summary>
        /// Writes the existing suffixes in their existing order, then appends the joined domain
        /// unless it is already present, ignoring case. For example, [a.local] plus corp.local
        /// gives [a.local, corp.local], while [CORP.LOCAL] plus corp.local is left unchanged.
        /// </summary>
        private void SetDNSSuffixes(string joinedDomainName)
        {
            using ManagementClass nac = new ManagementClass("Win32_NetworkAdapterConfiguration");

            LinkedList<string> newSuffixList = new LinkedList<string>();
            string[] previousSuffixes = new string[0];

            //Load entire existing list to preserve state
            if (Ec2ConfigLibrary.Utils.Util.TryGetDnsSuffixList(out previousSuffixes))
            {
                foreach (string suffix in previousSuffixes)
                {
                    newSuffixList.AddLast(suffix);
                }
            }
            if (!newSuffixList.Contains(joinedDomainName, StringComparer.OrdinalIgnoreCase))
            {
                newSuffixList.AddLast(joinedDomainName);
            }
            log.Info("Setting new suffix list...");
            // Invoked on the class rather than on an adapter instance, because
            // SetDNSSuffixSearchOrder applies to the whole machine. The string array is wrapped in
            // an object[] so that WMI receives it as a single argument.
            nac.InvokeMethod("SetDNSSuffixSearchOrder", new object[] { ListToArray(newSuffixList) });
        }

        /// <summary>
        /// Copies the items in enumeration order. An empty list gives a zero-length array.
        /// </summary>
        private static T[] ListToArray<T>(LinkedList<T> list)
        {
            T[] array = new T[list.Count];
            int count = 0;
            foreach (T item in list)
            {
                array[count++] = item;
            }
            return array;
        }

        /// <summary>
        /// Builds the account request from the directory ID, computer name and password. The OU is
        /// set only when it is not blank; otherwise the property is left unset.
        /// </summary>
        private void CreateComputer(DomainJoinDto domainJoinDto, string desiredComputerName, string accountCreationPassword)
        {
            log.Info("Create computer account");

            CreateComputerRequest request = new CreateComputerRequest
            {
                DirectoryId = domainJoinDto.DesiredDirectoryId,
                ComputerName = desiredComputerName,
                Password = accountCreationPassword,
            };

            if (!domainJoinDto.DesiredDirectoryOu.IsNullOrWhiteSpace())
            {
                request.OrganizationalUnitDistinguishedName = domainJoinDto.DesiredDirectoryOu;
            }

            log.InfoFormat("Create computer account : ComputerName:{0}", request.ComputerName);

            CreateComputerResponse response;
            try
            {
                // Any exception is logged, with the service message, error code, type and HTTP
                // status when it is an AmazonServiceException, then written to stderr. It is then
                // rethrown with its original stack, so it escapes ExecuteDomainJoin.
                response = amazonDirectoryServiceClient.CreateComputer(request);
            }
            catch (Exception e)
            {
                var errorMessage = string.Format("Failed to create domain computer account '{0}'", desiredComputerName);
                if (e is AmazonServiceException)
                {
                    var awsDirectoryEx = e as AmazonServiceException;
                    errorMessage = string.Format("{0}, Message={1},ErrorCode={2},ErrorType={3},StatusCode={4}",
                        errorMessage,
                        awsDirectoryEx.Message,
                        awsDirectoryEx.ErrorCode,
                        awsDirectoryEx.ErrorType,
                        awsDirectoryEx.StatusCode);
                }
                log.Error(errorMessage, e);
                Console.Error.WriteLine(errorMessage);
                Console.Error.WriteLine(e);
                throw;
            }

            // A non-null response is still treated as a failure unless its status is 200; a 202,
            // for example, throws.
            Guard.AgainstNull(response, "response", "CreateComputerResponse cannot be null");
            if (response.HttpStatusCode != HttpStatusCode.OK)
            {
                throw new Exception("CreateComputer api failed with http status code = " + response.HttpStatusCode);
            }
        }

        #endregion join domain

        #region private methods
        /// <summary>
        /// Fills a new DTO from the plugin's JSON, so properties missing from the JSON keep their
        /// defaults. Validation runs before the DTO is returned.
        /// </summary>
        private DomainJoinDto ParseConfiguration(PluginArgs pluginArgs)
        {
            var domainJoinDto = new DomainJoinDto();
            JsonConvert.PopulateObject(pluginArgs.PluginConfiguration, domainJoinDto);

            //validation
            domainJoinDto.Validate();

            return domainJoinDto;
        }

        /// <summary>
        /// The helper decides what to undo from the flags the memento collected, such as
        /// RequireComputerNameRollback, which is set after a successful rename.
        /// </summary>
        private void RollBackIfNecessary()
        {
            domainJoinHelper.RollBackIfNecessary(domainJoinMemento);
        }
        #endregion

        /// <summary>
        /// Reads appSettings on every access and returns an empty string when the key is absent.
        /// </summary>
        public string DesiredStateConfigurationUrl { get { return AppConfigFindString("DesiredStateConfigurationUrl", string.Empty); } }
        public string DirectoryServiceUrl { get { return AppConfigFindString("DirectoryServiceUrl", string.Empty); } }

        // this method is used to find a certain key from appSettings
        // it retuns found value as a string
        // if the requested key wasn't found, it returns the defaultValue which was given as parameter
        public string AppConfigFindString(string appConfigKey, string defaultValue)
        {
            //default value
            var retVal = defaultValue;

            //find custom value if given, otherwise leave default value
            try
            {
                // The LINQ Contains check is ordinal and case-sensitive, so a key that differs
                // only in case falls back to the default. A found value is trimmed, so " x "
                // becomes "x".
                if (System.Configuration.ConfigurationManager.AppSettings.AllKeys.Contains(appConfigKey))
                {
                    retVal = System.Configuration.ConfigurationManager.AppSettings[appConfigKey].Trim();
                }
            }
            catch (System.Configuration.ConfigurationErrorsException ex)
            {
                // A configuration error is logged at debug level only, and the default is
                // returned.
                log.Debug(string.Format("Failed to parse appconfigkey={0}. Using default value={1}  ", appConfigKey, defaultValue), ex);
            }

            return retVal;
        }
    }
}
