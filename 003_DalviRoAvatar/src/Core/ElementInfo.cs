/*
 * Holds display fields for one model element, where text defaults to "-" or empty and the distance
 * is in metres.
 */
namespace DalviRo.Avatar.Core {

    internal sealed class ElementInfo {
        public string ElementId = "-";
        public string Category = "-";
        public string Family = "-";
        public string TypeName = "-";
        public string Level = "-";
        public double DistanceMeters;
        public string DocumentName = "";
        public string Mark = "";
        public string Comments = "";
    }
}
