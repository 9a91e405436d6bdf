namespace roustabout.Groups.Admin
{
    /// <summary>
    /// An agile board; type is "scrum" or "kanban".
    /// </summary>
    public class Board
    {
        public int id { get; set; }
        public string type { get; set; }
    }
}
