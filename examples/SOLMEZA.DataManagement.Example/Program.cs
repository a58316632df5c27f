// Example: the S3 data manager against the S3 set in App.config (the s3rver stand-in) and the IAM stand-in.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Amazon.IdentityManagement;
using SOLMEZA.DataManagement.S3;

static class Program {
    static int Main() {
        var settings = ConfigurationManager.AppSettings;
        // The bucket name and both keys come from appSettings; a missing key gives null.
        string bucket = settings["BucketName"];
        var dm = new S3DataManager { IDKey = settings["S3IDKey"], SecretKey = settings["S3SecretKey"] };

        // The program creates the bucket at the start and deletes it at the end.
        dm.CreateBucket(bucket, 0);
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "backup data");
        // Three keys whose leading parts overlap: 12/1234, 12/12345 and 123/1234. This checks that
        // deleting one agent's backups leaves a longer agent id and a longer org id untouched.
        foreach (string agent in new[] { "12/1234", "12/12345", "123/1234" }) {
            dm.CreateObject(bucket, file, agent + "/" + Guid.NewGuid());
        }
        // The temp file is deleted once all three uploads are done.
        File.Delete(file);
        Console.WriteLine("Uploaded:\n  " + string.Join("\n  ", dm.PathsStartingWith(bucket)));

        dm.DeleteMachineBackups(bucket, "12", "1234");
        var left = dm.PathsStartingWith(bucket).ToList();
        Console.WriteLine("After DeleteMachineBackups(org 12, agent 1234):\n  " + string.Join("\n  ", left));

        // The user is created and given a policy for the bucket and org 12, then inspected through
        // IdentityStore before it is removed.
        var key = dm.CreateSOLMEZAUser("org12");
        dm.AddUserPolicy(bucket, "12", "org12", "org12-backups");
        var user = IdentityStore.Users["org12"];
        Console.WriteLine("IAM user org12: key " + key.Key + ", groups " + string.Join(",", user.Groups) + ", policies " + string.Join(",", user.Policies.Keys));
        dm.DeleteSOLMEZAUserAndPolicy("org12", "org12-backups", key.Key);
        Console.WriteLine("IAM user org12 after removal: " + (IdentityStore.Users.ContainsKey("org12") ? "still there" : "gone"));

        // Objects are removed by org before the bucket itself is deleted.
        dm.DeleteOrgBackups(bucket, "12");
        dm.DeleteOrgBackups(bucket, "123");
        dm.DeleteBucket(bucket);
        // Passes only if two paths were left after the deletion, none of them under 12/1234, and
        // the IAM user is gone.
        bool ok = left.Count == 2 && !left.Any(p => p.Contains("/12/1234/")) && !IdentityStore.Users.ContainsKey("org12");
        Console.WriteLine(ok ? "OK" : "FAILED");
        return ok ? 0 : 1;
    }
}
