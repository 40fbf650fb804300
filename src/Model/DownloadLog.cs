/*
 * Maps the DownloadLog table, one row per recorded entry, allowing GET for the Viewer role. User
 * and Name are escaped as column names.
 */
using System;
using System.Security.Claims;
using GSF.Data.Model;

namespace DisturbanceLibraryWebPortal.Model
{
    [UseEscapedName]
    [Claim("GET", ClaimTypes.Role, "Viewer")]
    public class DownloadLog
    {
        [PrimaryKey(true)]
        public int ID { get; set; }
        public int Files { get; set; }
        [UseEscapedName]
        public string User { get; set; }
        [UseEscapedName]
        public string Name { get; set; }
        public string Email { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
