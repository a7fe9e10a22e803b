using System.IO;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface for the localisation manager.
    public interface ILocalisationManager
    {
        // Summary:
        //     Gets the string value for the specified property.
        //
        // Parameters:
        //   propertyName:
        //     Name of the property.
        //
        // Returns:
        //     The value.
        string GetString(string propertyName);

        // Summary:
        //     Gets the string value for the specified resource.
        //
        // Parameters:
        //   SolutionName:
        //     Name of the solution.
        //
        //   PropertyName:
        //     Name of the property.
        //
        //   DefaultValue:
        //     The default value.
        //
        // Returns:
        //     The value.
        string GetString(string SolutionName, string PropertyName, string DefaultValue);

        // Summary:
        //     Gets the value of the specified resource as an object.
        //
        // Parameters:
        //   propertyName:
        //     Name of the property.
        //
        // Returns:
        //     The object.
        object GetObject(string propertyName);

        /// <summary>
        /// Returns a stream holding the restore report text.
        /// </summary>
        Stream GetRestoreReport();
    }
}
