/*
 * Groups JSON data shapes as nested classes of a static container, each field bound to a wire name
 * through Newtonsoft.Json JsonProperty attributes. Every class only holds values behind get and
 * set properties, with no validation or logic, so a missing JSON key leaves its field at the
 * default, null for strings. The C# property names differ from the wire names, for instance Guid
 * reads "guid_from_plap". Renaming a property leaves the JSON format unchanged, but editing an
 * attribute string changes which key is read and written.
 */
using Newtonsoft.Json;
namespace PreLogonAuthModels
{
    /// <summary>
    /// Provides access to the PlapResponses class.
    /// </summary>
    public static class PlapResponses
    {
        /// <summary>
        /// Provides access to the PlapGuidResult class.
        /// </summary>
        public sealed class PlapGuidResult
        {

            private string guid;

            /// <summary>
            /// Newtonsoft.Json uses the attribute's name, not the property name, for both reading
            /// and writing this value.
            /// </summary>
            [JsonProperty("guid_from_plap")]
            public string Guid
            {

                get
                {

                    return this.guid;
                }
                set
                {

                    this.guid = value;
                }
            }
        }
        /// <summary>
        /// Provides access to the ServiceGuidResult class.
        /// </summary>
        public sealed class ServiceGuidResult
        {

            private string serviceGuid;

            /// <summary>
            /// The key here is guid_from_service, unlike PlapGuidResult's guid_from_plap. JSON
            /// holding one key, read into the other class, leaves its GUID null.
            /// </summary>
            [JsonProperty("guid_from_service")]
            public string ServiceGuid
            {

                get
                {

                    return this.serviceGuid;
                }
                set
                {

                    this.serviceGuid = value;
                }
            }
        }
        /// <summary>
        /// Provides access to the FailureReasonResult class.
        /// </summary>
        public sealed class FailureReasonResult
        {

            private string reason;

            [JsonProperty("reason")]
            public string Reason
            {

                get
                {

                    return this.reason;
                }
                set
                {

                    this.reason = value;
                }
            }
        }
        /// <summary>
        /// Provides access to the DeviceAuthorization2 class.
        /// </summary>
        public sealed class DeviceAuthorization2
        {

            private string url;

            private string tenantId;

            private string expiresIn;

            [JsonProperty("url")]
            public string Url
            {

                get
                {

                    return this.url;
                }
                set
                {

                    this.url = value;
                }
            }

            [JsonProperty("tenant_id")]
            public string TenantId
            {

                get
                {

                    return this.tenantId;
                }
                set
                {

                    this.tenantId = value;
                }
            }

            /// <summary>
            /// ExpiresIn is a string rather than a number. A JSON value such as 600 is stored as
            /// the text "600", and any arithmetic on it needs a parse first.
            /// </summary>
            [JsonProperty("expires_in")]
            public string ExpiresIn
            {

                get
                {

                    return this.expiresIn;
                }
                set
                {

                    this.expiresIn = value;
                }
            }
        }
        /// <summary>
        /// Provides access to the ErrorDetail class.
        /// </summary>
        public class ErrorDetail
        {

            /// <summary>
            /// This class has the same single reason key and shape as FailureReasonResult, but it
            /// is not sealed, so it can be subclassed.
            /// </summary>
            private string reason;

            [JsonProperty("reason")]
            public string Reason
            {

                get
                {

                    return this.reason;
                }
                set
                {

                    this.reason = value;
                }
            }
        }
        /// <summary>
        /// Provides access to the PlapStatusReport class.
        /// </summary>
        public class PlapStatusReport
        {

            /// <summary>
            /// When no JSON status is read or set, this enum field holds its default, the member
            /// whose value is 0, not null.
            /// </summary>
            private DorlaTor.Service.PreLogonAccess.IPC.api.model.PlapStatus status;

            private string message;

            private string tenantId;

            [JsonProperty("status")]
            public DorlaTor.Service.PreLogonAccess.IPC.api.model.PlapStatus Status
            {

                get
                {

                    return this.status;
                }
                set
                {

                    this.status = value;
                }
            }

            [JsonProperty("message")]
            public string Message
            {

                get
                {

                    return this.message;
                }
                set
                {

                    this.message = value;
                }
            }

            /// <summary>
            /// With NullValueHandling.Ignore, a report whose TenantId is null is written without
            /// any tenant_id key, while Status and Message follow the serializer's own null
            /// setting.
            /// </summary>
            [JsonProperty("tenant_id", NullValueHandling = NullValueHandling.Ignore)]
            public string TenantId
            {

                get
                {

                    return this.tenantId;
                }
                set
                {

                    this.tenantId = value;
                }
            }
        }
    }
}
