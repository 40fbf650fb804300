using System;
using System.Security.Claims;
using GSF.Data.Model;

namespace DisturbanceLibraryWebPortal.Model
{
    /// <summary>
    /// File is escaped like a keyword; reading needs the Viewer role.
    /// </summary>
    [UseEscapedName]
    [Claim("GET", ClaimTypes.Role, "Viewer")]
    public class File
    {
        [PrimaryKey(true)]
        public int ID { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public DateTime ProcessedDate { get; set; }
        public int FileHash { get; set; }
        public bool Processed { get; set; }
        public bool PrepositionedZip { get; set; }
    }
}
