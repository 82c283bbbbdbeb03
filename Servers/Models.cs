/*
 * Defines the JSON shapes for requesting a token. TokenRequestModel is written with the lowercase
 * keys given by the Newtonsoft attributes, and TokenResponseModel reads the reply into the nested
 * User and Client objects.
 */
using Newtonsoft.Json;

namespace Servers.Models {
    public class TokenRequestModel {
        [JsonProperty("username")]
        public string Username { get; set; }
        [JsonProperty("password")]
        public string Password { get; set; }
        [JsonProperty("clientsecret")]
        public string ClientSecret { get; set; }
        [JsonProperty("clientname")]
        public string ClientName { get; set; }
        [JsonProperty("apiname")]
        public string ApiName { get; set; }
    }
    /// <summary>
    /// Keys absent from the reply leave the matching property null when Newtonsoft deserializes it.
    /// </summary>
    public class TokenResponseModel {
        [JsonProperty("user")]
        public User UserData { get; set; }
        [JsonProperty("requestapi")]
        public string RequestApi { get; set; }
        [JsonProperty("client")]
        public Client ClientData { get; set; }
        [JsonProperty("token")]
        public string token { get; set; }
    }
    public class User {
        [JsonProperty("username")]
        public string Username { get; set; }
        [JsonProperty("password")]
        public string Password { get; set; }
    }
    /// <summary>
    /// The reply uses the key "secret" here, while the request sends "clientsecret", so the two
    /// models are not interchangeable.
    /// </summary>
    public class Client {
        [JsonProperty("clientname")]
        public string Name { get; set; }
        [JsonProperty("secret")]
        public string Secret { get; set; }

    }
}
