// Stands in for the AWS IAM service and its .NET client (AmazonIdentityManagementService): only the calls
// S3DataManager makes. Users, groups, access keys and inline user policies are kept in memory (IdentityStore),
// one account per process; errors are thrown where IAM would (no such entity, delete conflict), EntityAlreadyExists as its own type.
namespace Amazon.IdentityManagement {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Web.Script.Serialization;
    using Amazon.IdentityManagement.Model;

    public interface AmazonIdentityManagementService {
        void CreateGroup(CreateGroupRequest request);
        void CreateUser(CreateUserRequest request);
        void AddUserToGroup(AddUserToGroupRequest request);
        CreateAccessKeyResponse CreateAccessKey(CreateAccessKeyRequest request);
        void RemoveUserFromGroup(RemoveUserFromGroupRequest request);
        void DeleteUserPolicy(DeleteUserPolicyRequest request);
        void DeleteAccessKey(DeleteAccessKeyRequest request);
        void DeleteUser(DeleteUserRequest request);
        void PutUserPolicy(PutUserPolicyRequest request);
    }

    /// <summary>The account's IAM entities, as the stand-in keeps them.</summary>
    public static class IdentityStore {
        public class User {
            public readonly HashSet<string> Groups = new HashSet<string>();
            public readonly Dictionary<string, string> AccessKeys = new Dictionary<string, string>(); // id -> secret
            public readonly Dictionary<string, string> Policies = new Dictionary<string, string>();   // name -> document
        }
        public static readonly Dictionary<string, User> Users = new Dictionary<string, User>();
        public static readonly Dictionary<string, string> Groups = new Dictionary<string, string>(); // name -> path
    }

    public class AmazonIdentityManagementServiceClient : AmazonIdentityManagementService {
        static readonly object Lock = new object();

        /// <summary>
        /// The credentials are ignored here. The real client signs each request with them, and IAM
        /// rejects bad ones.
        /// </summary>
        public AmazonIdentityManagementServiceClient(string awsAccessKeyId, string awsSecretAccessKey) { }

        public void CreateGroup(CreateGroupRequest request) {
            lock (Lock) {
                if (IdentityStore.Groups.ContainsKey(request.GroupName)) throw new EntityAlreadyExistsException("Group " + request.GroupName + " already exists.");
                IdentityStore.Groups[request.GroupName] = request.Path ?? "/";
            }
        }

        public void CreateUser(CreateUserRequest request) {
            lock (Lock) {
                if (IdentityStore.Users.ContainsKey(request.UserName)) throw new EntityAlreadyExistsException("User " + request.UserName + " already exists.");
                IdentityStore.Users[request.UserName] = new IdentityStore.User();
            }
        }

        public void AddUserToGroup(AddUserToGroupRequest request) {
            lock (Lock) { User(request.UserName).Groups.Add(Group(request.GroupName)); }
        }

        public void RemoveUserFromGroup(RemoveUserFromGroupRequest request) {
            lock (Lock) {
                if (!User(request.UserName).Groups.Remove(Group(request.GroupName))) throw NoSuchEntity("User " + request.UserName + " is not in group " + request.GroupName);
            }
        }

        public CreateAccessKeyResponse CreateAccessKey(CreateAccessKeyRequest request) {
            lock (Lock) {
                var user = User(request.UserName);
                var key = new AccessKey { AccessKeyId = "AKIA" + Random(16, "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"),
                    SecretAccessKey = Random(40, "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/") };
                user.AccessKeys[key.AccessKeyId] = key.SecretAccessKey;
                return new CreateAccessKeyResponse { CreateAccessKeyResult = new CreateAccessKeyResult { AccessKey = key } };
            }
        }

        public void DeleteAccessKey(DeleteAccessKeyRequest request) {
            lock (Lock) {
                if (request.AccessKeyId == null || !User(request.UserName).AccessKeys.Remove(request.AccessKeyId)) throw NoSuchEntity("The Access Key with id " + request.AccessKeyId + " cannot be found.");
            }
        }

        public void PutUserPolicy(PutUserPolicyRequest request) {
            lock (Lock) {
                var user = User(request.UserName);
                try {
                    // This only checks that the document is JSON. IAM also checks the policy
                    // grammar and throws MalformedPolicyDocumentException, not the base type used
                    // here.
                    new JavaScriptSerializer().DeserializeObject(request.PolicyDocument);
                } catch (ArgumentException e) {
                    throw new AmazonIdentityManagementServiceException("Malformed policy document: " + e.Message);
                }
                user.Policies[request.PolicyName] = request.PolicyDocument;
            }
        }

        public void DeleteUserPolicy(DeleteUserPolicyRequest request) {
            lock (Lock) {
                if (request.PolicyName == null || !User(request.UserName).Policies.Remove(request.PolicyName)) throw NoSuchEntity("The user policy with name " + request.PolicyName + " cannot be found.");
            }
        }

        public void DeleteUser(DeleteUserRequest request) {
            lock (Lock) {
                var user = User(request.UserName);
                if (user.Groups.Count + user.AccessKeys.Count + user.Policies.Count > 0) {
                    // IAM reports this as DeleteConflictException. This stub throws the base
                    // exception type instead.
                    throw new AmazonIdentityManagementServiceException("Cannot delete entity, must remove groups, access keys and policies first.");
                }
                IdentityStore.Users.Remove(request.UserName);
            }
        }

        /// <summary>
        /// A null name fails here as no such user. IAM instead treats a missing UserName on the
        /// access key calls as the user whose key signed the request.
        /// </summary>
        static IdentityStore.User User(string name) {
            IdentityStore.User user;
            if (name == null || !IdentityStore.Users.TryGetValue(name, out user)) throw NoSuchEntity("The user with name " + name + " cannot be found.");
            return user;
        }

        static string Group(string name) {
            if (name == null || !IdentityStore.Groups.ContainsKey(name)) throw NoSuchEntity("The group with name " + name + " cannot be found.");
            return name;
        }

        /// <summary>
        /// The SDK throws NoSuchEntityException. This stub throws the base service exception.
        /// </summary>
        static Exception NoSuchEntity(string message) {
            return new AmazonIdentityManagementServiceException(message);
        }

        static string Random(int length, string alphabet) {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return new string(bytes.Select(b => alphabet[b % alphabet.Length]).ToArray());
        }
    }

    public class AmazonIdentityManagementServiceException : Exception {
        public AmazonIdentityManagementServiceException(string message) : base(message) { }
    }
}
