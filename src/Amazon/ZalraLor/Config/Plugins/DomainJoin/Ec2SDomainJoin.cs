/*
 * Joins the Windows instance to a directory service domain and rolls back on failure. Apply checks
 * its context and arguments, fills in any collaborators left null, parses the JSON configuration
 * into a DomainJoinDto and creates the directory service client. It then calls ExecuteDomainJoin,
 * which saves the current domain, adapters and computer name in the memento and renames the
 * machine if needed. It then checks the network, creates the computer account through the
 * CreateComputer API, joins through the helper, and adds the domain to the DNS suffix search
 * order. Any exception becomes a Cancelled or Failed result and makes the helper roll back from
 * the memento; the stop policy is reset at the start of each Apply and set in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Management;
using System.Reflection;
using Amazon.DirectoryService;
using Amazon.DirectoryService.Model;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Impl;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Model;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils;
using Amazon.Runtime;
using log4net;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin
{
    /// <summary>
    ///   Domain join plugin for EC2Config
    ///   This plugin joins the instance to managed Microsoft AD by AWS
    /// </summary>
    public class Ec2SDomainJoin : ConfigPlugin, IDisposable
    {
        /// <summary>
        /// Null until Apply assigns the context's log; the default helper and stop policy receive
        /// it, and AppConfigFindString logs through it.
        /// </summary>
        private ILogger log;
        private const string PluginName = "aws:domainJoin";
        private PluginApplyContext context;
        /// <summary>
        /// Pre-join state that rollback reads; ExecuteDomainJoin fills it before it changes
        /// anything.
        /// </summary>
        private IDomainJoinMemento domainJoinMemento;
        private IDomainJoinHelper domainJoinHelper;
        /// <summary>
        /// Region system name given to RegionEndpoint.GetBySystemName; it is read only when no
        /// client was injected.
        /// </summary>
        internal string instanceRegion { get; set; }
        private IStopPolicy stopPolicy;
        /// <summary>
        /// Set by ExecuteDomainJoin once a domain change is needed; Apply's catch block writes to
        /// the EC2 console only when it is true. Reset at the start of each Apply.
        /// </summary>
        private bool isDomainChanging;
        /// <summary>
        /// True once the desired name differs from the current one; reset at the start of each
        /// Apply.
        /// </summary>
        private bool isComputerNameChanging;
        private IAmazonDirectoryService amazonDirectoryServiceClient;
        /// <summary>
        /// Reported in the failure message. Apply refreshes it from the helper, and again after any
        /// rename.
        /// </summary>
        private string currentlySetComputerName = Environment.MachineName;

        /// <summary>
        /// Leaves every collaborator null, so Apply builds the default helper, memento and stop
        /// policy, and later the client.
        /// </summary>
        public Ec2SDomainJoin()
        {
            currentlySetComputerName = Environment.MachineName;
        }

        /// <summary>
        /// Injected collaborators are kept; any that is passed as null is still replaced by its
        /// default during Apply.
        /// </summary>
        public Ec2SDomainJoin(IDomainJoinHelper domainJoinHelper, IDomainJoinMemento domainJoinMemento, IAmazonDirectoryService amazonDirectoryServiceClient, IStopPolicy stopPolicy)
        {
            currentlySetComputerName = Environment.MachineName;
            this.domainJoinMemento = domainJoinMemento;
            this.domainJoinHelper = domainJoinHelper;
            this.amazonDirectoryServiceClient = amazonDirectoryServiceClient;
            this.stopPolicy = stopPolicy;
        }

        public override string FriendlyName
        {
            // The same name identifies the plugin to the stop policy in RequestStop.
            get { return PluginName; }
        }

        /// <summary>
        /// Creates defaults only for fields that are still null, so injected objects, and those
        /// built by an earlier Apply, are reused.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private void ResolveDependencies()
        {
            if (domainJoinHelper == null)
            {
                domainJoinHelper = new DomainJoinHelper(log);
            }
            if (domainJoinMemento == null)
            {
                domainJoinMemento = new DomainJoinMemento();
            }
            if (stopPolicy == null)
            {
                stopPolicy = new PluginStopPolicy(log);
            }
        }

        /// <summary>
        /// Creates the directory service client, when none was injected, once the configuration
        /// with its keys is parsed.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private void ResolveDependencies(DomainJoinDto domainJoinDto)
        {
            // Built at most once per plugin instance; a later Apply keeps the first client even if
            // the configuration carries other keys.
            if (amazonDirectoryServiceClient == null)
            {
                log.Debug("creating IAmazonDirectoryService Client");
                var clientConfig = new AmazonDirectoryServiceConfig()
                {
                    RegionEndpoint = RegionEndpoint.GetBySystemName(instanceRegion)
                };

                // A non-empty DirectoryServiceUrl app setting replaces the endpoint derived from
                // the region.
                if (!string.IsNullOrEmpty(DirectoryServiceUrl))
                {
                    clientConfig.ServiceURL = DirectoryServiceUrl;
                }

                // Explicit keys are used only when both the key id and the secret are present,
                // with the session token added when given; otherwise the SDK resolves credentials
                // on its own.
                if (!string.IsNullOrEmpty(domainJoinDto.awsAccessKeyId) && !string.IsNullOrEmpty(domainJoinDto.awsSecretKeyId))
                {
                    if(!string.IsNullOrEmpty(domainJoinDto.awsSessionToken))
                    {
                        amazonDirectoryServiceClient = new AmazonDirectoryServiceClient(
                            domainJoinDto.awsAccessKeyId, domainJoinDto.awsSecretKeyId, domainJoinDto.awsSessionToken, clientConfig);
                    }
                    else
                    {
                        amazonDirectoryServiceClient = new AmazonDirectoryServiceClient(
                            domainJoinDto.awsAccessKeyId, domainJoinDto.awsSecretKeyId, clientConfig);
                     }
                }
                else
                {
                    amazonDirectoryServiceClient = new AmazonDirectoryServiceClient(clientConfig);
                }
            }
        }

        private string UserAgent()
        {
            const string PluginId = "EC2Config-DomainJoin";
            string assemblyVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return String.Format("{0}/{1}", PluginId, assemblyVersion);
        }

        /// <summary>
        ///     Join Configuration and is called when the instance launches if the state is set to enable.
        /// </summary>
        public override Result Apply(PluginApplyContext applyContext, PluginArgs pluginArgs)
        {
            // Starts as InProgress; ExecuteDomainJoin or the catch block sets the final status.
            var applyResult = new Result
            {
                ResultCode = 0,
                ResultStandardOut = string.Empty,
                Status = ResultStatus.InProgress,
            };

            try
            {
                Guard.AgainstNull(applyContext, "applyContext");
                Guard.AgainstNull(applyContext.Log, "applyContext", "Log under context cannot be null");

                // The log must be assigned before ResolveDependencies, which passes it to the
                // defaults, so that a configuration that is missing or fails validation below
                // reaches the catch with the log, the helper and the stop policy in place.
                context = applyContext;
                log = context.Log;
                ResolveDependencies();
                // Clears any stop state left by an earlier run. The flags are reset so the catch
                // block does not act on values from a previous call.
                stopPolicy.Reset();
                isComputerNameChanging = false;
                isDomainChanging = false;
                Guard.AgainstNull(pluginArgs, "pluginArgs");
                Guard.AgainstEmptyOrWhiteSpace(pluginArgs.PluginConfiguration, "pluginArgs.PluginConfiguration");

                // Read before parsing, so a failure during parsing or validation still reports the
                // current name.
                currentlySetComputerName = domainJoinHelper.GetCurrentComputerName();
                var domainJoinDto = ParseConfiguration(pluginArgs);
                Guard.AgainstNull(domainJoinDto);
                // The client depends on the parsed keys, so it can only be created after
                // ParseConfiguration.
                ResolveDependencies(domainJoinDto);

                try
                {
                    // Logged through a separate model deserialized from the same JSON; a failure
                    // here only produces a warning and does not stop the join.
                    var logDto = JsonConvert.DeserializeObject<DomainJoinDtoLoggerModel>(pluginArgs.PluginConfiguration);
                    log.Info("Domain join plugin got called with arguments : " + JsonConvert.SerializeObject(logDto));
                }
                catch (Exception ex)
                {
                    log.Warn("Unable to parse the configuration data: " + ex.Message);
                }

                ExecuteDomainJoin(domainJoinDto, applyResult);
            }
            catch (Exception ex)
            {
                string errorMessage;
                // A cancellation becomes Cancelled; every other exception becomes Failed.
                if (ex is OperationCanceledException)
                {
                    applyResult.Status = ResultStatus.Cancelled;
                    errorMessage = "Domain join cancelled";
                    if (isDomainChanging)
                    {
                        context.Log.Ec2Console(LoggingLevel.Warn, "Domain join cancelled.");
                    }
                }
                else
                {
                    applyResult.Status = ResultStatus.Failed;
                    errorMessage = "Domain Join failed";
                    // Service errors add the computer name, message, error code, exception type
                    // and HTTP status to the text. For example: "Domain Join failed,
                    // ComputerName:X; Message:...; ErrorCode:...; ErrorType:...; StatusCode:...".
                    if (ex is AmazonServiceException)
                    {
                        var awsDirectoryEx = ex as AmazonServiceException;
                        errorMessage = string.Format("{0}, ComputerName:{1}; Message:{2}; ErrorCode:{3}; ErrorType:{4}; StatusCode:{5}", 
                            errorMessage,
                            currentlySetComputerName,
                            awsDirectoryEx.Message,
                            awsDirectoryEx.ErrorCode, 
                            awsDirectoryEx.GetType(), 
                            awsDirectoryEx.StatusCode);
                    }
                    // The console is only told about failures that happened after a domain change
                    // had started.
                    if (isDomainChanging)
                    {
                        context.Log.Ec2Console(LoggingLevel.Warn, errorMessage);
                    }
                }
                Console.Error.WriteLine("Domain join failed with exception: {0}", errorMessage);
                log.ErrorFormat("Domain join failed with exception: {0}", errorMessage);

                log.Warn("Rolling back if necessary.");
                // Runs for both cancellation and failure; the helper decides from the memento's
                // flags what to restore.
                RollBackIfNecessary();

                applyResult.ResultStandardOut = errorMessage;
            }
            finally
            {
                // Runs on success, failure and cancellation alike.
                stopPolicy.Set();
            }

            return applyResult;
        }

        public override void RequestStop(StopType stopType)
        {
            // The soft and hard timeouts come from the framework metadata in seconds, so this
            // depends on a context saved by Apply.
            stopPolicy.RequestStop(FriendlyName, stopType, TimeSpan.FromSeconds(context.FrameworkMetadata.SoftStopTimeoutInSeconds), TimeSpan.FromSeconds(context.FrameworkMetadata.HardStopTimeoutInSeconds));
        }

        /// <summary>
        /// Also disposes injected stop policies and clients, because the plugin does not track who
        /// created them.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (stopPolicy != null) stopPolicy.Dispose();
                if (amazonDirectoryServiceClient != null) amazonDirectoryServiceClient.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Order matters: state is saved, then renamed, then the network is checked, then the
        /// account is created, then the join and the DNS suffixes follow. Cancellation is checked
        /// between steps that change the machine or the directory.
        /// </summary>
        private void ExecuteDomainJoin(DomainJoinDto domainJoinDto, Result applyResult)
        {
            // Checked before anything is read or changed, so an early stop needs no rollback.
            stopPolicy.ThrowIfCancellationRequested();
            string existingDomainName = domainJoinHelper.GetCurrentDomainName();
            IDictionary<string, NetworkAdapterConfigurationDto> exisitingNetworkAdapters = domainJoinHelper.GetNetworkAdapters();
            string existingComputerName = domainJoinHelper.GetCurrentComputerName();
            log.Info("Bookkeeping existing values...");
            // Saved before any change, so RollBackIfNecessary can restore the original values.
            domainJoinMemento.DomainName = existingDomainName;
            domainJoinMemento.NetworkAdapters = exisitingNetworkAdapters;
            domainJoinMemento.ComputerName = existingComputerName;

            string desiredComputerName = domainJoinDto.DesiredComputerName;
            // A rename is considered only when a desired name is given. The comparison ignores
            // case, so "HOST-A" against "host-a" leads to no rename.
            if (!desiredComputerName.IsNullOrWhiteSpace())
            {
                log.Info(String.Format("Current ComputerName: {0}, Desired ComputerName: {1}", existingComputerName,
                                       desiredComputerName));
                if (!String.Equals(existingComputerName, desiredComputerName,
                                   StringComparison.CurrentCultureIgnoreCase))
                {
                    applyResult.ResultStandardOut +=
                        String.Format("The instance is being renamed from {0} to {1} pending reboot.{2}",
                                      existingComputerName, desiredComputerName, Environment.NewLine);
                    isComputerNameChanging = true;
                }
            }

            string desiredDomainName = domainJoinDto.DesiredDirectoryName;
            log.Info(String.Format("Current Domain: {0}, Desired Domain: {1}", existingDomainName, desiredDomainName));
            // The domain is compared without regard to case; any difference marks a join as
            // needed.
            if (!String.Equals(existingDomainName, desiredDomainName, StringComparison.CurrentCultureIgnoreCase))
            {
                isDomainChanging = true;
            }

            // Nothing to change: the result is Passed with no reboot, and no account is created.
            if (!isComputerNameChanging && !isDomainChanging)
            {
                applyResult.Status = ResultStatus.Passed;
                applyResult.ResultStandardOut +=
                    String.Format(
                        "The instance with computerName:{0} is already joined to requested domain: {1}",
                        existingComputerName, existingDomainName);
            }
            else
            {
                if (isComputerNameChanging)
                {
                    log.InfoFormat("The instance is being renamed from {0} to {1} pending reboot.{2}", existingComputerName, desiredComputerName, Environment.NewLine);
                    // A failed rename returns a Failed result without throwing, so the catch block
                    // and rollback in Apply do not run for it.
                    if (!domainJoinHelper.RenameComputer(desiredComputerName))
                    {
                        string errorMessage = String.Format("Failed to rename computer from {0} to {1}",
                                                            existingComputerName, desiredComputerName);
                        log.Error(errorMessage);
                        applyResult.Status = ResultStatus.Failed;
                        applyResult.ResultStandardOut = errorMessage;
                        return;
                    }
                    // From here on, rollback restores the old name. Forcing isDomainChanging makes
                    // later failures reach the EC2 console.
                    domainJoinMemento.RequireComputerNameRollback = true;                  
                    isDomainChanging = true;
                }
                // Re-read after a possible rename; whatever the helper now reports is the name
                // used for the account and the join.
                currentlySetComputerName = domainJoinHelper.GetCurrentComputerName();    
                context.Log.Ec2Console(LoggingLevel.Info,"The instance is joining domain with computerName:{0}, directoryId:{1}, directoryName:{2} ...", currentlySetComputerName, domainJoinDto.DesiredDirectoryId, domainJoinDto.DesiredDirectoryName);
                log.Info("Evaluate that we can resolve the directory name.");
                // The memento is passed in so the helper can record any adapter changes it makes
                // while checking the network.
                domainJoinHelper.EvaluateNetworkEnvironment(domainJoinDto, domainJoinMemento);
                log.Info("Resolving of the directory name is successful. Proceeding with domain join operation.");
                // One password is used both to create the account and to join with it, so both
                // calls must receive the same value.
                string accountCreationPassword = domainJoinHelper.GeneratePassword();
                stopPolicy.ThrowIfCancellationRequested();
                CreateComputer(domainJoinDto, currentlySetComputerName, accountCreationPassword);
                stopPolicy.ThrowIfCancellationRequested();
                domainJoinHelper.EvaluateNetworkAdaptersAndDomainJoin(domainJoinDto, domainJoinMemento, currentlySetComputerName, accountCreationPassword);
                // Once the join succeeds, the DNS settings are kept, so this flag is cleared
                // before the suffix step.
                domainJoinMemento.RequireDnsIpAddressesRollback = false;
                SetDNSSuffixes(desiredDomainName);
                // PassedAndReboot tells the caller a reboot is needed before the join takes
                // effect.
                applyResult.Status = ResultStatus.PassedAndReboot;
                applyResult.ResultStandardOut +=
                    string.Format("Domain join succeeded. computerName:{0} ,domain:{1}, ", currentlySetComputerName,
                                  desiredDomainName);
                context.Log.Ec2Console(LoggingLevel.Info, "The instance successfully joined the domain. ");
                context.Log.Ec2Console(LoggingLevel.Info, "The instance will reboot shortly for domain join to take effect.");
            }
        }

        /// <summary>
        /// SetDNSSuffixSearchOrder is invoked on the class rather than on an instance, so it
        /// applies machine-wide. The joined domain is added after the existing suffixes unless
        /// they hold it already.
        /// </summary>
        private void SetDNSSuffixes(string joinedDomainName)
        {
            using ManagementClass objMC = new ManagementClass("Win32_NetworkAdapterConfiguration");
            // The existing order is kept and the joined domain is only ever appended at the end.
            var suffixList = new LinkedList<string>();

            string[] domainList;
            // If the current list cannot be read, the new list holds only the joined domain. For
            // example, ["ec2.internal"] plus "corp.local" gives ["ec2.internal", "corp.local"],
            // while an existing "CORP.LOCAL" leaves the list unchanged.
            if (UtilImpl.TryGetDnsSuffixList(out domainList))
            {
                foreach (var domain in domainList)
                    suffixList.AddLast(domain);
            }
            if (!suffixList.Contains(joinedDomainName, StringComparer.OrdinalIgnoreCase))
                suffixList.AddLast(joinedDomainName);

            log.Info("Setting new suffix list...");
            // The string array is wrapped in an object array so WMI receives it as the method's
            // single argument.
            objMC.InvokeMethod("SetDNSSuffixSearchOrder", new object[] { ListToArray(suffixList) });
        }

        /// <summary>
        /// Copies the items in list order into an array of exactly Count elements.
        /// </summary>
        private static T[] ListToArray<T>(LinkedList<T> list)
        {
            var array = new T[list.Count];
            int i = 0;
            foreach (var str in list)
            {
                array[i++] = str;
            }
            return array;
        }

        /// <summary>
        /// The name passed in is the one the helper reported after any rename. The OU is sent only
        /// when it is not blank.
        /// </summary>
        private void CreateComputer(DomainJoinDto domainJoinDto, string desiredComputerName, string accountCreationPassword)
        {
            log.Info("Create computer account");
            var createComputerRequest = new CreateComputerRequest
                                            {
                                                DirectoryId = domainJoinDto.DesiredDirectoryId,
                                                ComputerName = desiredComputerName,
                                                Password = accountCreationPassword
                                            };

            if (!domainJoinDto.DesiredDirectoryOu.IsNullOrWhiteSpace())
            {
                createComputerRequest.OrganizationalUnitDistinguishedName = domainJoinDto.DesiredDirectoryOu;
            }
            log.InfoFormat("Create computer account : ComputerName:{0}", createComputerRequest.ComputerName);

            CreateComputerResponse createComputerResponse;
            try
            {
                // Any exception is logged, written to standard error, and rethrown with its stack,
                // so Apply's catch block marks the run failed and rolls back.
                createComputerResponse = amazonDirectoryServiceClient.CreateComputer(createComputerRequest);
            }
            catch (Exception ex)
            {
                string failMessage = string.Format("Failed to create domain computer account '{0}'", desiredComputerName);
                if (ex is AmazonServiceException)
                {
                    var aex = ex as AmazonServiceException;
                    failMessage = string.Format("{0}, Message={1},ErrorCode={2},ErrorType={3},StatusCode={4}", failMessage, 
                        aex.Message, aex.ErrorCode, aex.ErrorType, aex.StatusCode);
                }
                log.Error(failMessage, ex);
                Console.Error.WriteLine(failMessage);
                Console.Error.WriteLine(ex);

                throw;
            }

            Guard.AgainstNull(createComputerResponse, "response", "CreateComputerResponse cannot be null");
            // Any status other than 200 OK is also treated as a failure and thrown.
            if (createComputerResponse.HttpStatusCode != System.Net.HttpStatusCode.OK)
            {
                throw new Exception("CreateComputer api failed with http status code = " + createComputerResponse.HttpStatusCode);
            }
        }

        /// <summary>
        /// PopulateObject fills a fresh DTO from the JSON; Validate runs before the DTO is
        /// returned, so whatever it throws reaches Apply's catch block.
        /// </summary>
        private DomainJoinDto ParseConfiguration(PluginArgs pluginArgs)
        {
            var domainJoinDto = new DomainJoinDto();
            JsonConvert.PopulateObject(pluginArgs.PluginConfiguration, domainJoinDto);
            domainJoinDto.Validate();

            return domainJoinDto;
        }

        private void RollBackIfNecessary()
        {
            // Delegates to the helper, which reads the memento's Require flags.
            domainJoinHelper.RollBackIfNecessary(domainJoinMemento);
        }

        public string DesiredStateConfigurationUrl
        {
            // Returns the app setting, or an empty string when it is absent.
            get { return AppConfigFindString("DesiredStateConfigurationUrl", string.Empty); }
        }

        public string DirectoryServiceUrl
        {
            // When non-empty, this overrides the service endpoint in ResolveDependencies.
            get { return AppConfigFindString("DirectoryServiceUrl", string.Empty); }
        }

        /// <summary>
        /// Returns the trimmed value when the key exists, so "  abc  " becomes "abc". A missing key
        /// gives defaultValue. A ConfigurationErrorsException is logged at debug level and also
        /// yields defaultValue.
        /// </summary>
        public string AppConfigFindString(string appConfigKey, string defaultValue)
        {
            string value = defaultValue;
            try
            {
                if (ConfigurationManager.AppSettings.AllKeys.Contains(appConfigKey))
                {
                    value = ConfigurationManager.AppSettings[appConfigKey].Trim();
                }
            }
            catch (ConfigurationErrorsException ex)
            {
                log.Debug(String.Format("Failed to parse appconfigkey={0}. Using default value={1}  ", appConfigKey, defaultValue), ex);
            }

            return value;
        }
    }
}
