/*
 * Mirrors the nested Records, s3, bucket and object layout of an Amazon S3 event notification,
 * filled for a single object. The lowercase property names follow that event's field names, and
 * @object escapes the C# keyword.
 */
using System.Collections.Generic;

namespace Entities
{
    public class LambdaReceiveObjectBucket
    {
        public string name { get; set; }
    }
    public class LambdaReceiveObjectObject
    {
        public string key { get; set; }
        public string versionId { get; set; }
    }
    public class LambdaReceiveObjectS3
    {
        public LambdaReceiveObjectBucket bucket { get; set; }
        public LambdaReceiveObjectObject @object { get; set; }
    }
    public class LambdaReceiveObjectRecord
    {
        public LambdaReceiveObjectS3 s3 { get; set; }
    }

    public class LambdaReceiveObjectParam : AmazonLambdaParam
    {
        /// <summary>
        /// Always creates exactly one record. The bucket name, key and version are stored as given,
        /// with no null checks.
        /// </summary>
        public LambdaReceiveObjectParam(string key, string version, string bucketName)
        {
            Records = new List<LambdaReceiveObjectRecord>();
            LambdaReceiveObjectRecord record = new LambdaReceiveObjectRecord();
            record.s3 = new LambdaReceiveObjectS3();
            record.s3.bucket = new LambdaReceiveObjectBucket();
            record.s3.bucket.name = bucketName;
            record.s3.@object = new LambdaReceiveObjectObject();
            record.s3.@object.key = key;
            record.s3.@object.versionId = version;
            Records.Add(record);
        }
        public List<LambdaReceiveObjectRecord> Records { get; set; }
    }
}
