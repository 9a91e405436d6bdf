namespace roustabout.Groups.Admin
{
    /// <summary>
    /// An entry of the agile API's "issues" array; only the key is read.
    /// </summary>
    public class Issue
    {
        public string key { get; set; }
    }
}
