// Part of the replacement for Google's Directory client: the response shapes that GoogleServices reads.
using System.Collections.Generic;
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    /// <summary>
    /// The real User class has many more fields. This stub maps only these four, so any other JSON
    /// field is dropped.
    /// </summary>
    public class User : IDirectResponseSchema
    {
        [JsonProperty("primaryEmail")] public string PrimaryEmail { get; set; }
        [JsonProperty("suspended")] public bool? Suspended { get; set; }
        [JsonProperty("orgUnitPath")] public string OrgUnitPath { get; set; }
        [JsonProperty("etag")] public string ETag { get; set; }
    }

    public class Users : IDirectResponseSchema
    {
        [JsonProperty("users")] public IList<User> UsersValue { get; set; }
        [JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
        [JsonProperty("etag")] public string ETag { get; set; }
    }

    public class Member : IDirectResponseSchema
    {
        [JsonProperty("email")] public string Email { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("etag")] public string ETag { get; set; }
    }

    public class Members : IDirectResponseSchema
    {
        [JsonProperty("members")] public IList<Member> MembersValue { get; set; }
        [JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
        [JsonProperty("etag")] public string ETag { get; set; }
    }
}
