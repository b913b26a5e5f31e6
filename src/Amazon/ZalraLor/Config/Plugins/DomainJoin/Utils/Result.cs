/*
 * Outcome of a plugin run, serialized to JSON with camelCase names through Newtonsoft attributes
 * and marked Serializable for binary use. Status goes out as the enum member name. Both times go
 * out in ISO 8601 form.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils
{
    [Serializable]
    public class Result
    {
        /// <summary>
        /// Start and end both begin at the construction time in UTC, so an unfinished run shows
        /// zero duration until EndDateTimeUtc is set.
        /// </summary>
        public Result()
        {
            StartDateTimeUtc = DateTime.UtcNow;
            EndDateTimeUtc = DateTime.UtcNow;
            Status = ResultStatus.NotStarted;
            IsCancelled = false;
            IsTimedOut = false;
            IsRebootRequested = false;
        }

        /// <summary>
        /// Required.Default lets JSON without this key deserialize, leaving the member's default in
        /// place; the same holds for every property here.
        /// </summary>
        [JsonProperty("status", Required = Required.Default)]
        [JsonConverter(typeof(StringEnumConverter))]
        public ResultStatus Status { get; set; }

        [JsonProperty("code", Required = Required.Default)]
        public int ResultCode { get; set; }

        [JsonProperty("standardOut", Required = Required.Default)]
        public string ResultStandardOut { get; set; }

        [JsonProperty("standardError", Required = Required.Default)]
        public string ResultStandardError { get; set; }

        [JsonProperty("standardOutFile", Required = Required.Default)]
        public string ResultStandardOutFile { get; set; }

        [JsonProperty("standardErrorFile", Required = Required.Default)]
        public string ResultStandardErrorFile { get; set; }

        [JsonProperty("startDateTimeUtc", Required = Required.Default)]
        [JsonConverter(typeof(IsoDateTimeConverter))]
        public DateTime StartDateTimeUtc { get; set; }

        [JsonProperty("endDateTimeUtc", Required = Required.Default)]
        [JsonConverter(typeof(IsoDateTimeConverter))]
        public DateTime EndDateTimeUtc { get; set; }

        [JsonProperty("isCancelled", Required = Required.Default)]
        public bool IsCancelled { get; set; }

        [JsonProperty("isTimedOut", Required = Required.Default)]
        public bool IsTimedOut { get; set; }

        [JsonProperty("isRebootRequested", Required = Required.Default)]
        public bool IsRebootRequested { get; set; }

        public override string ToString()
        {
            // File paths, times and the flags are left out, so two results can print the same
            // while differing in those fields.
            return string.Format("status:{0}, code:{1}, message:{2}, error:{3}", Status, ResultCode, ResultStandardOut, ResultStandardError);
        }
    }
}
