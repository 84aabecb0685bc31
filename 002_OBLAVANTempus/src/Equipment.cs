/*
 * Lists the kinds of equipment and the stages an assigned item moves through.
 */
using Newtonsoft.Json.Linq;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus
{
	public enum EquipmentType
	{
		Helmet,
		Transponder,
	}
    public enum EquipmentStatus
    {
        Assigned,
        Distributed,
        Returned,
    }
}
