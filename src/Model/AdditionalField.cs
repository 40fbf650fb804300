/*
 * A record of the AdditionalField table: a database-generated ID and a name, readable only by
 * holders of the Viewer role.
 */
using System;
using System.Security.Claims;
using GSF.Data.Model;

namespace DisturbanceLibraryWebPortal.Model
{
    [UseEscapedName]
    [Claim("GET", ClaimTypes.Role, "Viewer")]
    public class AdditionalField
    {
        [PrimaryKey(true)]
        public int ID { get; set; }
        public string Name { get; set; }
    }
}
