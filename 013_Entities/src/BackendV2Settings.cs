/*
 * Holds one URL, set through the only constructor, which takes it as a parameter.
 */
namespace Entities
{
    public class BackendV2Settings
    {
        public string Url { get; set; }
        public BackendV2Settings(string url)
        {
            Url = url;
        }
    }
}
