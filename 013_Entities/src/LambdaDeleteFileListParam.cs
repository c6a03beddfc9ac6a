/*
 * Parameter for a Lambda call that deletes a list of objects in one bucket. Each item names an
 * object by key and version, and both strings start empty.
 */
using System.Collections.Generic;

namespace Entities
{
    public class LambdaDeleteFileListItem
    {
        public LambdaDeleteFileListItem()
        {
            Key = "";
            Version = "";
        }

        public string Key { get; set; }
        public string Version { get; set; }
    }

    public class LambdaDeleteFileListParam : AmazonLambdaParam
    {
        public LambdaDeleteFileListParam()
        {
            BucketName = "";
            // Items stays null until the caller assigns a list, unlike the string members, which
            // start empty.
            Items = null;
        }

        public string BucketName { get; set; }
        public List<LambdaDeleteFileListItem> Items { get; set; }
    }
}
