// Stands in for the request/response types and exceptions of the AWS IAM .NET client
// (Amazon.IdentityManagement.Model) that S3DataManager uses, with the fluent With* setters it calls.
namespace Amazon.IdentityManagement.Model {
    public class EntityAlreadyExistsException : AmazonIdentityManagementServiceException {
        public EntityAlreadyExistsException(string message) : base(message) { }
    }

    public class CreateGroupRequest {
        public string Path { get; set; }
        public string GroupName { get; set; }
        public CreateGroupRequest WithPath(string path) { Path = path; return this; }
        public CreateGroupRequest WithGroupName(string groupName) { GroupName = groupName; return this; }
    }

    public class CreateUserRequest {
        public string UserName { get; set; }
        /// <summary>
        /// The path is dropped here, unlike the SDK, which sends it as the user's path.
        /// </summary>
        public CreateUserRequest WithPath(string path) { return this; }
        public CreateUserRequest WithUserName(string userName) { UserName = userName; return this; }
    }

    public class AddUserToGroupRequest {
        public string GroupName { get; set; }
        public string UserName { get; set; }
        public AddUserToGroupRequest WithGroupName(string groupName) { GroupName = groupName; return this; }
        public AddUserToGroupRequest WithUserName(string userName) { UserName = userName; return this; }
    }

    public class RemoveUserFromGroupRequest {
        public string GroupName { get; set; }
        public string UserName { get; set; }
        public RemoveUserFromGroupRequest WithGroupName(string groupName) { GroupName = groupName; return this; }
        public RemoveUserFromGroupRequest WithUserName(string userName) { UserName = userName; return this; }
    }

    public class CreateAccessKeyRequest {
        public string UserName { get; set; }
        public CreateAccessKeyRequest WithUserName(string userName) { UserName = userName; return this; }
    }

    public class CreateAccessKeyResponse {
        public CreateAccessKeyResult CreateAccessKeyResult { get; set; }
    }

    public class CreateAccessKeyResult {
        public AccessKey AccessKey { get; set; }
    }

    public class AccessKey {
        public string AccessKeyId { get; set; }
        public string SecretAccessKey { get; set; }
    }

    public class DeleteAccessKeyRequest {
        public string AccessKeyId { get; set; }
        public string UserName { get; set; }
        public DeleteAccessKeyRequest WithAccessKeyId(string accessKeyId) { AccessKeyId = accessKeyId; return this; }
        public DeleteAccessKeyRequest WithUserName(string userName) { UserName = userName; return this; }
    }

    public class PutUserPolicyRequest {
        public string PolicyName { get; set; }
        public string UserName { get; set; }
        public string PolicyDocument { get; set; }
        public PutUserPolicyRequest WithPolicyName(string policyName) { PolicyName = policyName; return this; }
        public PutUserPolicyRequest WithUserName(string userName) { UserName = userName; return this; }
        public PutUserPolicyRequest WithPolicyDocument(string policyDocument) { PolicyDocument = policyDocument; return this; }
    }

    public class DeleteUserPolicyRequest {
        public string PolicyName { get; set; }
        public string UserName { get; set; }
        public DeleteUserPolicyRequest WithPolicyName(string policyName) { PolicyName = policyName; return this; }
        public DeleteUserPolicyRequest WithUserName(string userName) { UserName = userName; return this; }
    }

    public class DeleteUserRequest {
        public string UserName { get; set; }
        public DeleteUserRequest WithUserName(string userName) { UserName = userName; return this; }
    }
}
