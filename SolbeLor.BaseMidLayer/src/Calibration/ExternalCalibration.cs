/*
 * A concrete CalibrationBase with no members of its own; its constructors chain so that an omitted
 * id becomes null and an omitted mode becomes CalibrationMultiMode.Auto.
 */
using SolbeLor.BaseMidLayer.Enumerations;

namespace SolbeLor.BaseMidLayer.Calibration
{
    public class ExternalCalibration : CalibrationBase
    {
        public ExternalCalibration() 
            : this(null, CalibrationMultiMode.Auto) { }
        
        public ExternalCalibration(Guid? id) 
            : this(id, CalibrationMultiMode.Auto) { }
        
        public ExternalCalibration(Guid? id, CalibrationMultiMode multiMode) 
            : base(id, multiMode) { }
    }
}
