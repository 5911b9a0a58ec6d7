namespace Obnodex.Core.LuminexCsv.Models
{
    using System.Collections.Generic;
    using System.Linq;

    public class RunModel
    {
        /// <summary>Initializes a new instance of the <see cref="RunModel"/> class.</summary>
        public RunModel()
        {
        }

        /// <summary>Gets or sets the run meta data.</summary>
        public RunMetaDataModel RunMetaData { get; set; } = new();

        /// <summary>Gets or sets the plates.</summary>
        public IList<PlateModel> Plates { get; set; }

        /// <summary>Gets or sets the analytes.</summary>
        public IEnumerable<AnalyteModel> Analytes { get; set; }

        /// <summary>Gets or sets the samples.</summary>
        public IEnumerable<SampleModel> Samples { get; set; }

        /// <summary>Gets or sets the CRC32 of the file.</summary>
        public string FileCrc32 { get; set; }

        /// <summary>Gets or sets the CRC32 calculated.</summary>
        public string CalculatedCrc32 { get; set; }

        /// <summary>Gets or sets a value indicating whether [data integrity check pass].</summary>
        public bool DataIntegrity { get; set; }
 
        /// <summary>Gets the plate by sample name.</summary>
        /// <param name="sampleName">Name of the sample.</param>
        public PlateModel GetPlateBySampleName(string sampleName)
        {
            // Matches on the exact sample name. Throws InvalidOperationException when no plate
            // matches, and also when Plates is empty.
            return Plates.First(plate => plate.Locations.Any(location => location.SampleName == sampleName));
        }

        /// <summary>Gets the locations of sample.</summary>
        /// <param name="sampleName">Name of the sample.</param>
        public IEnumerable<LocationModel> GetLocationsOfSample(string sampleName)
        {
            // Like GetPlateBySampleName this needs an exact match. The query is deferred, so it
            // reads Plates when enumerated, not when called.
            return Plates.SelectMany(p => p.Locations).Where(l => l.SampleName == sampleName);
        }

        /// <summary>Gets the location by name.</summary>
        /// <param name="locationName">Name of the location.</param>
        public LocationModel GetLocationByName(string locationName)
        {
            foreach (var plate in Plates)
            {
                foreach (var location in plate.Locations)
                {
                    // Looks up by CsvLocation, where the error variants below use LocationId, so
                    // the two families do not find the same locations for a given name.
                    if (location.CsvLocation == locationName)
                    {
                        return location;
                    }
                }
            }

            // Null means no plate holds the location. When several do, the first plate in list
            // order wins.
            return null;
        }

        /// <summary>Gets the error location by name.</summary>
        /// <param name="locationName">Name of the location.</param>
        public LocationModel GetErrorLocationByName(string locationName)
        {
            foreach (var plate in Plates)
            {
                foreach (var location in plate.Locations)
                {
                    if (location.LocationId == locationName)
                    {
                        return location;
                    }
                }
            }

            // Null means no location carries this LocationId. Like GetLocationByName, the first
            // match in plate order is returned.
            return null;
        }

        /// <summary>Locations the exists on plates.</summary>
        /// <param name="locationName">Name of the location.</param>
        public bool LocationExistsOnPlates(string locationName)
        {
            // Plates has no default, so every lookup here throws NullReferenceException until it
            // is assigned.
            foreach (var plate in Plates)
            {
                if (plate.Locations.Any(l => l.CsvLocation == locationName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Locations the exists on plates.</summary>
        /// <param name="locationName">Name of the location.</param>
        public bool ErrorLocationExistsOnPlate(string locationName)
        {
            foreach (var plate in Plates)
            {
                if (plate.Locations.Any(l => l.LocationId == locationName))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
