/*
 * Plain holder for an LED colour: a hex string with a fixed default and three integer channels
 * starting at 0.
 */
namespace SolbeLor.Embedded.Helper.Configuration.Models
{
    public class StatusLedSettings
    {
        public string Hex { get; set; } = "#005596";
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
    }
}
