/*
 * Parameter and result for a Lambda call about temporary files. The request carries a bucket
 * number and a timeout, and the result returns a count. All three start at zero.
 */
namespace Entities
{
    public class LambdaDeleteTempFilesParam : AmazonLambdaParam
    {
        public LambdaDeleteTempFilesParam()
        {
            BucketNumber = 0;
            TimeOut = 0;
        }

        public int BucketNumber { get; set; }
        public int TimeOut { get; set; }
    }

    public class LambdaDeleteTempFilesResult : AmazonLambdaResult
    {
        public LambdaDeleteTempFilesResult()
        {
            Count = 0;
        }

        public int Count { get; set; }
    }
}
