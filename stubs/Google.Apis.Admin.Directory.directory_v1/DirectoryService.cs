// Replacement for Google's Admin SDK Directory client (Google.Apis.Admin.Directory.directory_v1),
// which NuGet does not serve here. It holds only what DriveExportLIB.GoogleServices calls, built on
// the served Google.Apis runtime, so that its requests really go out over HTTP.
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService : BaseClientService
    {
        public class Scope
        {
            public const string AdminDirectoryUserReadonly = "https://www.googleapis.com/auth/admin.directory.user.readonly";
            public const string AdminDirectoryGroupMemberReadonly = "https://www.googleapis.com/auth/admin.directory.group.member.readonly";
        }

        public DirectoryService(Initializer initializer) : base(initializer)
        {
            Users = new UsersResource(this);
            Members = new MembersResource(this);
        }

        public UsersResource Users { get; }
        public MembersResource Members { get; }

        public override IList<string> Features => new string[0];
        public override string Name => "admin";
        public override string BaseUri => BaseUriOverride ?? "https://admin.googleapis.com/admin/directory/v1/";
        public override string BasePath => "admin/directory/v1/";
        public override string BatchUri => "https://admin.googleapis.com/batch";
        public override string BatchPath => "batch";
    }

    public class UsersResource
    {
        private readonly IClientService _service;

        public UsersResource(IClientService service) { _service = service; }

        public ListRequest List() => new ListRequest(_service);

        public class ListRequest : ClientServiceRequest<Data.Users>
        {
            public ListRequest(IClientService service) : base(service) { InitParameters(); }

            [RequestParameter("customer", RequestParameterType.Query)]
            public string Customer { get; set; }

            [RequestParameter("domain", RequestParameterType.Query)]
            public string Domain { get; set; }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public int? MaxResults { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "users";

            protected override void InitParameters()
            {
                base.InitParameters();
                // Only these four query parameters exist. The real users.list request also takes
                // others, such as orderBy, query and showDeleted, which this stub cannot send.
                foreach (string name in new[] { "customer", "domain", "maxResults", "pageToken" })
                    RequestParameters.Add(name, new Parameter { Name = name, IsRequired = false, ParameterType = "query" });
            }
        }
    }

    public class MembersResource
    {
        private readonly IClientService _service;

        public MembersResource(IClientService service) { _service = service; }

        public ListRequest List(string groupKey) => new ListRequest(_service, groupKey);

        public class ListRequest : ClientServiceRequest<Data.Members>
        {
            public ListRequest(IClientService service, string groupKey) : base(service) { GroupKey = groupKey; InitParameters(); }

            [RequestParameter("groupKey", RequestParameterType.Path)]
            public string GroupKey { get; private set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "groups/{groupKey}/members";

            protected override void InitParameters()
            {
                base.InitParameters();
                // Unlike the real members.list request, there is no maxResults or roles parameter,
                // so page size is left to the server.
                RequestParameters.Add("groupKey", new Parameter { Name = "groupKey", IsRequired = true, ParameterType = "path" });
                RequestParameters.Add("pageToken", new Parameter { Name = "pageToken", IsRequired = false, ParameterType = "query" });
            }
        }
    }
}
