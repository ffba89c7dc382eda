        /*
         * Defines the JSON bodies for the two authentication calls. LinklyPairRequest sends a
         * username, password and pair code. LinklyTokenRequest sends a secret together with the
         * POS name, version, id and vendor id.
         */
        using Newtonsoft.Json;

        namespace MelveDex.Plugin.Linkly.Cloud.Model.Request
        {

            public class LinklyPairRequest
            {
                /// <summary>
                /// The JsonProperty names fix the wire keys, so renaming a C# property does not
                /// change the JSON. No null handling is set in either class, so an unset field is
                /// sent as an explicit null.
                /// </summary>
                [JsonProperty("username")]
                public string Username { get; set; }
                [JsonProperty("password")]
                public string Password { get; set; }
                [JsonProperty("paircode")]
                public string PairCode { get; set; }
            }

            public class LinklyTokenRequest
            {
                [JsonProperty("secret")]
                public string Secret { get; set; }
                [JsonProperty("posName")]
                public string PosName { get; set; }
                [JsonProperty("posVersion")]
                public string PosVersion { get; set; }
                [JsonProperty("posId")]
                public string PosId { get; set; }
                [JsonProperty("posVendorId")]
                public string PosVendorId { get; set; }
            }
        }
