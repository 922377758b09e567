using System.Runtime.Serialization;

namespace FA
{
    /// <summary>
    /// The user a client registers for.
    /// </summary>
    [DataContract]
    public class FAUserInfo
    {
        [DataMember]
        public string UserName { get; set; }
    }

    /// <summary>
    /// The application that registers with the host.
    /// </summary>
    [DataContract]
    public class FAClientAppInfo
    {
        /// <summary>
        /// IETF language tag of the culture the application uses, such as "en-US".
        /// </summary>
        [DataMember]
        public string CultureIetfLanguageTag { get; set; }
    }

    /// <summary>
    /// Environmental information that the frame and the DTMs exchange through the host.
    /// </summary>
    [DataContract]
    public class AdditionalInfo
    {
    }
}
