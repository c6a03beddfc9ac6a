/*
 * Parameter and result for a Lambda call. The request names an object by bucket, key and version,
 * and the result returns a single Key string. All strings start empty rather than null.
 */
namespace Entities
{
    public class LambdaExtractSignatureParam : AmazonLambdaParam
    {
        public LambdaExtractSignatureParam()
        {
            Key = "";
            Version = "";
            BucketName = "";
        }

        public string Key { get; set; }
        public string Version { get; set; }
        public string BucketName { get; set; }
    }

    public class LambdaExtractSignatureResult : AmazonLambdaResult
    {
        public LambdaExtractSignatureResult()
        {
            Key = "";
        }

        public string Key { get; set; }
    }
}
