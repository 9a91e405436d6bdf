/*
 * Plain settable properties describing an issue type: identity, link, name, description, icon,
 * avatar and whether it is a subtask.
 */
namespace roustabout.Groups.Admin
{
    public class Issuetype1
    {
        public string self { get; set; }
        public string id { get; set; }
        public string description { get; set; }
        public string iconUrl { get; set; }
        public string name { get; set; }
        public bool subtask { get; set; }
        public int avatarId { get; set; }
    }
}
