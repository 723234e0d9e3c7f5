using MelvoVia.DataModel.Wrapper;

namespace MelvoVia.Wpf.Models
{
    /// <summary>
    /// The project a view works on and the file it is saved to.
    /// </summary>
    public class ProjectContext
    {
        public Project Project { get; set; }
        public string ProjectFile { get; set; }
    }
}
