/*
 * Manages backup storage in S3 and per-organization IAM users through two lazily built clients
 * that share one pair of credentials. Deletions parse a "bucket/key" path string with the static
 * helpers. They then list every key under that prefix page by page and delete each key in turn.
 * The three IDataManager deletions narrow the path from organization to machine to file before
 * handing it to the recursive delete. Account setup creates a user and its access key, and a
 * policy confined to the organization's prefix is attached afterwards. Removal undoes group
 * membership, policy, key and user together.
 */
namespace SOLMEZA.DataManagement.S3 {
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using Amazon;
    using Amazon.IdentityManagement;
    using Amazon.IdentityManagement.Model;
    using Amazon.S3;
    using Amazon.S3.Model;

    public class S3DataManager : IDataManager{
        #region Keys and Clients
        private string m_s3Id;
        private string m_s3Secret;

        /// <summary>
        /// Changing the ID drops both cached clients, so the next access builds them with the new
        /// credentials; this also discards any client assigned through the S3 or AIM setters.
        /// </summary>
        public string IDKey {
            get { return m_s3Id; }
            set {
                S3 = null; // force new client creation
                AIM = null;
                m_s3Id = value;
            }
        }

        public string SecretKey {
            get { return m_s3Secret; }
            set {
                S3 = null; // force new client creation
                AIM = null;
                m_s3Secret = value;
            }
        }

        private IAmazonS3 m_amazonS3Client;
        /// <summary>
        /// Built on first read from the current keys. The endpoint comes from the S3ServiceURL app
        /// setting, or the public S3 endpoint when that setting is missing. Path-style addressing
        /// is on only when S3ForcePathStyle equals "true" in any letter case, such as "TRUE"; any
        /// other or missing value leaves it off.
        /// </summary>
        public IAmazonS3 S3 {
            get {
                if (m_amazonS3Client == null) {
                    m_amazonS3Client = new AmazonS3Client(IDKey, SecretKey, new AmazonS3Config { ServiceURL = ConfigurationManager.AppSettings["S3ServiceURL"] ?? "https://s3.amazonaws.com",
                        ForcePathStyle = "true".Equals(ConfigurationManager.AppSettings["S3ForcePathStyle"], StringComparison.OrdinalIgnoreCase) });
                }
                return m_amazonS3Client;
            }
            // Lets a caller supply its own client, which stays in use until a key setter clears
            // it.
            set {
                m_amazonS3Client = value;
            }
        }

        private AmazonIdentityManagementService m_amazonIMSClient;
        /// <summary>
        /// Built lazily in the same way as S3 and from the same keys, but on the client's default
        /// endpoint.
        /// </summary>
        public AmazonIdentityManagementService AIM {
            get {
                if (m_amazonIMSClient == null) {
                    m_amazonIMSClient = new AmazonIdentityManagementServiceClient(IDKey, SecretKey);
                }
                return m_amazonIMSClient;
            }
            set {
                m_amazonIMSClient = value;
            }
        }

        #endregion // Keys and Clients

        #region Helpers

        /// <summary>
        /// Returns the first path segment, dropping one leading slash per recursion: "/bkt/org/a"
        /// recurses on "bkt/org/a" and gives "bkt". A path with no slash, such as "bkt", is
        /// returned whole.
        /// </summary>
        public static string BucketNameFromPath(string path) {
            switch (path.IndexOf('/')) {
                case -1:
                    return path;
                case 0:
                    return BucketNameFromPath(path.Substring(1));
                default:
                    return path.Substring(0, path.IndexOf('/'));
            }
        }

        /// <summary>
        /// Returns everything after the first segment, minus one trailing slash: "/bkt/org/a/"
        /// gives "org/a". Both "bkt" and "bkt/" give an empty key, which Delete rejects.
        /// </summary>
        public static string KeyFromPath(string path) {
            switch (path.IndexOf('/')) {
                case -1:
                    return "";
                case 0:
                    return KeyFromPath(path.Substring(1));
                default:
                    string bucketRelativePath = path.Substring(path.IndexOf('/')+1);
                    if (bucketRelativePath.EndsWith("/")) {
                        return bucketRelativePath.Substring(0, bucketRelativePath.Length-1);
                    } else {
                        return bucketRelativePath;
                    }
            }
        }

        #endregion Helpers

        #region IDataManager

        /// <summary>
        /// Return all paths below the specified path
        /// </summary>
        /// <param name="path">Path to search for objects under</param>
        public IEnumerable<string> PathsStartingWith(string path) {
            bool truncated = true;
            string nextMarker = "";
            while (truncated) {
                ListObjectsRequest lor = new ListObjectsRequest();
                lor.BucketName = BucketNameFromPath(path);
                lor.Prefix = KeyFromPath(path);
                // An empty prefix stays empty, so a bucket-level path lists every key rather than
                // only keys starting with a slash.
                if (path.EndsWith("/") && lor.Prefix.Length > 0) {
                    lor.Prefix += "/"; // below a folder only, not below its namesakes ("12/" but not "123/")
                }
                // S3 returns keys after the marker, so keys the caller deletes while iterating do
                // not shift the pages that follow.
                if (!String.IsNullOrEmpty(nextMarker)) {
                    lor.Marker = nextMarker;
                }
                // The iterator is lazy: each listing request is sent only after the caller has
                // consumed the previous page.
                var objects = S3.ListObjects(lor);
                string lastKey = null;
                foreach (S3Object o in objects.S3Objects) {
                    lastKey = o.Key;
                    // Results carry a leading slash, which the helpers strip, so they can be
                    // passed straight back to Delete.
                    yield return "/" + o.BucketName + "/" + o.Key;
                }
                truncated = objects.IsTruncated;
                // S3 fills NextMarker only when a delimiter is set, so the last key seen usually
                // serves as the marker for the next page.
                nextMarker = String.IsNullOrEmpty(objects.NextMarker) ? lastKey : objects.NextMarker;
            }
        }

        /// <summary>
        /// Delete the object at a path, or every object below it when recursive
        /// </summary>
        public void Delete(string path, bool recursive) {
            if (!recursive) {
                Delete(path);
            } else {
                // Each listed key is deleted with its own request, interleaved with the listing
                // pages.
                foreach (string child in PathsStartingWith(path)) {
                    Delete(child);
                }
            }
        }
        public void Delete(string path) {
            string bucket = BucketNameFromPath(path);
            string s3Path = KeyFromPath(path);
            // An empty key means the path names only a bucket, so a bucket-level path never
            // reaches DeleteObject.
            if (string.IsNullOrEmpty(s3Path)) {
                throw new NotSupportedException();
            }
            DeleteObjectRequest request = new DeleteObjectRequest() {
                BucketName = bucket,
                Key = path.EndsWith("/") ? s3Path + "/" : s3Path }; // a folder marker's key keeps its slash
            S3.DeleteObject(request);
        }

        public void DeleteOrgBackups(string bucketName, string orgId) {
            // An empty agent GUID leaves the path at the organization folder.
            DeleteMachineBackups(bucketName, orgId, "");
        }

        public void DeleteMachineBackups(string bucketName, string orgId, string agentGuid) {
            DeleteFileBackups(bucketName, orgId, agentGuid, Guid.Empty);
        }

        public void DeleteFileBackups(string bucketName, string orgId, string agentGuid, Guid fileGuid) {
            // Example: bucket "bkt" and org "42" give "bkt/42/", whose trailing slash keeps org
            // "420" out of the prefix. Adding agent "a1" gives "bkt/42/a1/". A file GUID is
            // appended without a slash, so every key beginning with that GUID text is removed.
            string path = String.Format("{0}/{1}/", bucketName, orgId);
            if (!String.IsNullOrEmpty(agentGuid)) {
                path += agentGuid + "/";
            }
            // Guid.Empty means no file, which lets the machine and organization deletions reuse
            // this method.
            if (fileGuid != Guid.Empty) {
                path += fileGuid;
            }
            Delete(path, true);
        }

        /// <summary>
        /// bucketRegion indexes the array below, so 0 selects US, 1 EU and 8 APS2. Any other value
        /// throws IndexOutOfRangeException before a request is sent.
        /// </summary>
        public void CreateBucket(string bucketName, int bucketRegion) {
            PutBucketRequest putBucketRequest = new PutBucketRequest() {
                    BucketName = bucketName, // the old SDK's S3Region enum, in its order
                    BucketRegion = new[] { S3Region.US, S3Region.EU, S3Region.USW1, S3Region.APS1, S3Region.APN1, S3Region.USW2, S3Region.GOVW1, S3Region.SAE1, S3Region.APS2 }[bucketRegion] };

            // Submit PutBucket request
            S3.PutBucket(putBucketRequest);
        }

        public void DeleteBucket(string bucketName) {
            DeleteBucketRequest request = new DeleteBucketRequest() {
                BucketName = bucketName };
            S3.DeleteBucket(request);
        }

        /// <summary>
        /// Uploads the local file at filePath under the key objectName; S3 replaces any object
        /// already stored at that key.
        /// </summary>
        public void CreateObject(string bucketName, string filePath, string objectName) {
            PutObjectRequest putObjectRequest = new PutObjectRequest() {
             BucketName = bucketName,
             FilePath = filePath,
             Key = objectName };

            // Submit PutObject request
            S3.PutObject(putObjectRequest);
        }

        /// <summary>
        /// Creating the group tolerates an existing group. Creating the user does not, so an
        /// existing user throws and the steps after it never run. Returns the new access key ID as
        /// Key and its secret as Value; IAM exposes the secret only in this response.
        /// </summary>
        public KeyValuePair<string, string> CreateSOLMEZAUser(string user) {
            // Create an organization group if it doesn't exist
            try {
                CreateGroupRequest createGroupRequest = new CreateGroupRequest()
                    .WithPath("/PridavexOnlineBackup/")
                    .WithGroupName("solmezaOrgs");
                AIM.CreateGroup(createGroupRequest);
            } catch (EntityAlreadyExistsException) {
                // Group already exists.
            }

            // Create a new user.
            CreateUserRequest createUserRequest = new CreateUserRequest()
                .WithPath("/PridavexOnlineBackup/")
                .WithUserName(user);
            AIM.CreateUser(createUserRequest);

            // Add to the "solmezaOrgs" group
            AddUserToGroupRequest addToGroupRequest = new AddUserToGroupRequest()
                .WithGroupName("solmezaOrgs")
                .WithUserName(user);
            AIM.AddUserToGroup(addToGroupRequest);

            // Create login credentials.
            CreateAccessKeyRequest createAccessKeyRequest = new CreateAccessKeyRequest()
                .WithUserName(user);
            CreateAccessKeyResponse createAccessKeyResult = AIM.CreateAccessKey(createAccessKeyRequest);
            return new KeyValuePair<string, string>(createAccessKeyResult.CreateAccessKeyResult.AccessKey.AccessKeyId,
                                                    createAccessKeyResult.CreateAccessKeyResult.AccessKey.SecretAccessKey);
        }

        /// <summary>
        /// Each step is wrapped separately, so one failure does not stop the rest. The order
        /// matters because IAM refuses to delete a user that still has group memberships, inline
        /// policies or access keys. No failure, including the final user deletion, is reported to
        /// the caller.
        /// </summary>
        public void DeleteSOLMEZAUserAndPolicy(string user, string policyName, string accessKey) {
            try {
                // Remove from org group
                var removeFromGroupRequest = new RemoveUserFromGroupRequest()
                    .WithGroupName("solmezaOrgs")
                    .WithUserName(user);
                AIM.RemoveUserFromGroup(removeFromGroupRequest);
            } catch {
                // Don't really care if this fails.
            }

            try {
                // Delete the user's S3 policy
                DeleteUserPolicyRequest policyRequest = new DeleteUserPolicyRequest()
                    .WithPolicyName(policyName)
                    .WithUserName(user);
                AIM.DeleteUserPolicy(policyRequest);
            } catch {
                // Don't really care if this fails.
            }

            try {
                // Delete their key
                var deleteAccessKeyRequest = new DeleteAccessKeyRequest()
                    .WithAccessKeyId(accessKey)
                    .WithUserName(user);
                AIM.DeleteAccessKey(deleteAccessKeyRequest);
            } catch {
                // Don't really care if this fails.
            }

            // Delete the user
            try {
                DeleteUserRequest deleteUserRequest = new DeleteUserRequest()
                    .WithUserName(user);
                AIM.DeleteUser(deleteUserRequest);
            } catch {
                // Don't really care if this fails.
            }
        }

        public void AddUserPolicy(
                    string bucketName, string orgId, string user, string policyName) {
            // Create the policy
            string policyDocument =
                          "{\"Statement\":[" +
                            "{\"Effect\":\"Allow\"," +
                             "\"Action\":[" +
                                "\"s3:PutObject\"," +
                                "\"s3:GetObject\"," +
                                "\"s3:GetObjectVersion\"," +
                                "\"s3:DeleteObject\"," +
                                "\"s3:DeleteObjectVersion\"]," +
                             "\"Resource\":\"arn:aws:s3:::" + bucketName + "/" + orgId + "/*\"}," +
                           "{\"Effect\":\"Allow\"," +
                             "\"Action\":\"s3:ListBucket\"," +
                             "\"Resource\":\"arn:aws:s3:::" + bucketName + "\"," +
                             "\"Condition\":{\"StringLike\":{\"s3:prefix\":\"" + orgId + "/*\"}}}" +
                           "] }";

            PutUserPolicyRequest putUserPolicyRequest = new PutUserPolicyRequest()
                .WithPolicyName(policyName)
                .WithUserName(user)
                .WithPolicyDocument(policyDocument);
            AIM.PutUserPolicy(putUserPolicyRequest);
        }
        #endregion IDataManager
    }
}
