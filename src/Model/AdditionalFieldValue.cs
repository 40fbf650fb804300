/*
 * Maps the AdditionalFieldValue table for the GSF data model layer: one field value recorded
 * against a file, with GET allowed for the Viewer role.
 */
using System;
using System.Security.Claims;
using GSF.Data.Model;

namespace DisturbanceLibraryWebPortal.Model
{
    [UseEscapedName]
    [Claim("GET", ClaimTypes.Role, "Viewer")]
    public class AdditionalFieldValue
    {
        [PrimaryKey(true)]
        public int ID { get; set; }

        /// <summary>
        /// FileID links each value to its parent File row.
        /// </summary>
        [ParentKey(typeof(File))]
        public int FileID { get; set; }
        public int AdditionalFieldID { get; set; }
        public string Value { get; set; }
        public string Units { get; set; }
        public string Type { get; set; }
    }
}
