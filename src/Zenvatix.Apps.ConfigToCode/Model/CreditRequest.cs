using Newtonsoft.Json;

namespace Zenvatix.Apps.ConfigToCode.Model
{
    /// <summary>
    /// JSON body for a licence-credit request. Property names on the wire are fixed by the
    /// JsonProperty attributes, so renaming the C# members does not change the format.
    /// </summary>
    internal class CreditRequest
    {
        /// <summary>
        /// Values are deduct, add, use, get or register
        /// </summary>
        [JsonProperty("action")]
        public string Action { get; set; }

        /// <summary>
        /// Client registration key
        /// </summary>
        [JsonProperty("key")]
        public string Key { get; set; }

        /// <summary>
        /// The product name
        /// </summary>
        [JsonProperty("product")]
        public string Product { get; set; }

        /// <summary>
        /// A unique id of machine x license (replayed back)
        /// </summary>
        [JsonProperty("uid")]
        public string Uid { get; set; }

        /// <summary>
        /// the machine's name
        /// </summary>
        [JsonProperty("machine")]
        public string Machine { get; set; }

        /// <summary>
        /// The windows machine user name
        /// </summary>
        [JsonProperty("machineuser")]
        public string MachineUser { get; set; }

        /// <summary>
        /// The person or company the license was issued to
        /// </summary>
        [JsonProperty("user")]
        public string User { get; set; }

        /// <summary>
        /// company or sub group
        /// </summary>
        [JsonProperty("company")]
        public string Company { get; set; }

        /// <summary>
        /// Credits to to action, eg 500..1000, 20, etc
        /// </summary>
        [JsonProperty("credits")]
        public int Credits { get; set; }

        /// <summary>
        /// Notes to be displayed in admin, such as "Symbols 5.15.xxx, Domain 5.16.xxx"
        /// </summary>
        [JsonProperty("notes")]
        public string Notes { get; set; }
    }
}
