/*
 * Root object for Bode 500 calibration data in XML form, holding device properties and calibration
 * values, with Version written as an XML attribute.
 */
using System.Xml.Serialization;

namespace SolbeLor.Bode500.MidLayer.Calibration
{
    public class Bode500CalibrationData
    {
        public Bode500DeviceProperties DeviceProperties { get; set; }

        public Bode500DeviceCalibrationValues DeviceCalibration { get; set; }

        [XmlAttribute] 
        public string Version;

        /// <summary>
        /// A new instance has version 1.0 and fresh child objects; DefaultInitialization fills both
        /// with their defaults.
        /// </summary>
        public Bode500CalibrationData()
        {
            Version = "1.0";
            DeviceProperties = new Bode500DeviceProperties();
            DeviceCalibration = new Bode500DeviceCalibrationValues();
        }

        public void DefaultInitialization()
        {
            DeviceProperties.DefaultInitialization();
            DeviceCalibration.DefaultInitialization();
        }
    }
}
