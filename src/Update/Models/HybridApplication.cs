/*
 * Plain data holder pairing an application code and name with an IsInit flag.
 */
namespace Update.Models
{
    public class HybridApplication
    {
        public string AppCode { get; set; }
        public string Name { get; set; }
        public bool IsInit { get; set; }
    }
}
