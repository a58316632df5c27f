/*
 * Tests S3DataManager against a local s3rver process that the "s3rver" collection fixture shares
 * across these tests. Each test builds a new manager whose client returns listings two keys per
 * page, and most use a bucket with a random name so no test sees another's objects. The tests
 * upload small objects under org/agent/file keys, delete by prefix or path, and compare what
 * PathsStartingWith still returns. The IAM tests provision and remove organisation users, then
 * read the result back from IdentityStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Amazon.IdentityManagement;
using Amazon.IdentityManagement.Model;
using Amazon.S3.Model;
using SOLMEZA.DataManagement.S3;
using Xunit;

[Collection("s3rver")]
public class S3DataManagerTests {
    /// <summary>
    /// Fixed GUIDs give keys with known text, so the expected paths in the test data can write "A"
    /// and "B" and have them replaced by these values.
    /// </summary>
    static readonly Guid FileA = new Guid("aaaaaaaa-0000-0000-0000-000000000001"), FileB = new Guid("bbbbbbbb-0000-0000-0000-000000000002");
    readonly S3rverFixture s3rver;
    public S3DataManagerTests(S3rverFixture s3rver) { this.s3rver = s3rver; }

    /// <summary>
    /// Every call makes a new client from the fixture, and that client caps each ListObjects page
    /// at two keys.
    /// </summary>
    S3DataManager Manager() { return new S3DataManager { S3 = s3rver.Client() }; }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so the name is 33 lowercase characters
    /// and starts with a letter.
    /// </summary>
    static string NewBucket() { return "b" + Guid.NewGuid().ToString("N"); }

    void Upload(S3DataManager dm, string bucket, params string[] keys) {
        // One temporary file is uploaded under every key; only the local file is deleted
        // afterwards, and the objects stay in the bucket.
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "backup");
        foreach (string key in keys) dm.CreateObject(bucket, file, key);
        File.Delete(file);
    }

    // J38a: org "12" and agent "1234" must not reach org "123" or agent "12345"; listings come in pages of two.
    [Theory]
    [InlineData("org", "123/1234/A")]
    [InlineData("machine", "12/12345/A,123/1234/A")]
    [InlineData("file", "12/1234/B,12/12345/A,123/1234/A")]
    public void DeletesOnlyTheGivenBackups(string what, string left) {
        var dm = Manager();
        string bucket = NewBucket();
        dm.CreateBucket(bucket, 0);
        // Five keys: two files and a "/v2" object below file A under 12/1234, plus two neighbours
        // whose names share the same leading digits ("12/12345" and "123/1234") and must survive.
        Upload(dm, bucket, "12/1234/" + FileA, "12/1234/" + FileB, "12/1234/" + FileA + "/v2", "12/12345/" + FileA, "123/1234/" + FileA);
        if (what == "org") dm.DeleteOrgBackups(bucket, "12");
        else if (what == "machine") dm.DeleteMachineBackups(bucket, "12", "1234");
        else dm.DeleteFileBackups(bucket, "12", "1234", FileA);
        // The expected listing entries have the form "/bucket/key". For example, "123/1234/A"
        // becomes "/<bucket>/123/1234/<FileA as text>".
        var expected = left.Split(',').Select(k => "/" + bucket + "/" + k.Replace("A", FileA.ToString()).Replace("B", FileB.ToString()));
        // Both sides are sorted ordinally, so the order of paged listings does not matter. In the
        // "file" case "12/1234/A/v2" is also gone, so objects below the file key are removed with
        // it.
        Assert.Equal(expected.OrderBy(p => p, StringComparer.Ordinal), dm.PathsStartingWith(bucket).OrderBy(p => p, StringComparer.Ordinal));
    }

    // J38b: bucket and object administration, listing paths below a prefix.
    [Fact]
    public void CreatesListsAndDeletesBucketAndObjects() {
        var dm = Manager();
        string bucket = NewBucket();
        dm.CreateBucket(bucket, 0);
        Upload(dm, bucket, "12/1234/x", "12/1234/y", "12/9/z", "123/1/w");
        // A prefix given as "/bucket/12/" excludes "123/1/w". The array is compared in order, so
        // the listing comes back sorted x, y, z.
        Assert.Equal(new[] { "/" + bucket + "/12/1234/x", "/" + bucket + "/12/1234/y", "/" + bucket + "/12/9/z" }, dm.PathsStartingWith("/" + bucket + "/12/"));
        // The bare bucket name lists all four objects, which takes two pages of two.
        Assert.Equal(4, dm.PathsStartingWith(bucket).Count());
        // A path without a leading slash names one object.
        dm.Delete(bucket + "/12/1234/x");
        // With true, the path is treated as a prefix: y and z under "12/" both go, leaving only w.
        dm.Delete("/" + bucket + "/12/", true);
        Assert.Equal(new[] { "/" + bucket + "/123/1/w" }, dm.PathsStartingWith(bucket + "/"));
        dm.Delete(bucket + "/123/1/w", false);
        // The bucket is empty by now, after the three deletes above.
        dm.DeleteBucket(bucket);
        // The bucket list is read through the manager's own client rather than through
        // PathsStartingWith.
        Assert.DoesNotContain(dm.S3.ListBuckets(new ListBucketsRequest()).Buckets, b => b.BucketName == bucket);
    }

    /// <summary>
    /// A path that names only a bucket, with or without slashes, is refused instead of being
    /// deleted.
    /// </summary>
    [Theory]
    [InlineData("bucket")]
    [InlineData("/bucket/")]
    public void DeleteOfABucketPathIsRefused(string path) {
        Assert.Throws<NotSupportedException>(() => Manager().Delete(path));
    }

    // J38c: an organisation's IAM user with its key and bucket policy, then its removal.
    [Fact]
    public void ProvisionsAndRemovesAnOrganisationUser() {
        var dm = Manager();
        // The returned pair holds the access key id as Key and its secret as Value, as the
        // assertion on AccessKeys below checks.
        KeyValuePair<string, string> key = dm.CreateSOLMEZAUser("org-j38c");
        // A second user is created after the group exists; it must join that group and survive the
        // first user's removal.
        dm.CreateSOLMEZAUser("org-j38c-other"); // the group exists by now
        dm.AddUserPolicy("bkt", "12", "org-j38c", "org12");
        var user = IdentityStore.Users["org-j38c"];
        Assert.Equal("/PridavexOnlineBackup/", IdentityStore.Groups["solmezaOrgs"]);
        Assert.Equal(new[] { "solmezaOrgs" }, user.Groups);
        Assert.Equal(key.Value, user.AccessKeys[key.Key]);
        Assert.Contains("\"Resource\":\"arn:aws:s3:::bkt/12/*\"", user.Policies["org12"]);
        Assert.Contains("\"s3:prefix\":\"12/*\"", user.Policies["org12"]);

        // The removal takes the user name, the policy name and the access key id; only that user
        // disappears.
        dm.DeleteSOLMEZAUserAndPolicy("org-j38c", "org12", key.Key);
        Assert.False(IdentityStore.Users.ContainsKey("org-j38c"));
        Assert.True(IdentityStore.Users.ContainsKey("org-j38c-other"));
    }

    /// <summary>
    /// A repeated user name throws EntityAlreadyExistsException. Removing a user, policy and key
    /// that never existed throws nothing.
    /// </summary>
    [Fact]
    public void ExistingUserIsRefusedAndRemovalOfAnUnknownOneIsQuiet() {
        var dm = Manager();
        dm.CreateSOLMEZAUser("org-twice");
        Assert.Throws<EntityAlreadyExistsException>(() => dm.CreateSOLMEZAUser("org-twice"));
        dm.DeleteSOLMEZAUserAndPolicy("org-never", "none", "AKIANONE");
    }
}
