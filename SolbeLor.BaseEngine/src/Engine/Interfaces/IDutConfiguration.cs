/*
 * Describes a stored device-under-test configuration. Its id is init-only, so it stays fixed once
 * the object is created, while the name and description remain editable.
 */
using System.ComponentModel;

namespace SolbeLor.BaseEngine.Engine.Interfaces;

public interface IDutConfiguration : INotifyPropertyChanged
{
    string DutConfigurationFileExtension { get; }

    string DutConfigurationId { get; init; }

    string DutConfigurationName { get; set; }

    string DutDescription { get; set; }
}
