/*
 * Supplies fixed default lists of executable names and Java archive names. Both are marked
 * JsonIgnore, so JSON input never overrides them and serialization never writes them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarleVik.Configuration.RuntimeConfiguration;

public class PelvatorSpecific
{
    public PelvatorSpecific()
    {
        Executables = new List<string>
        {
            "ZenveRa",
            "BelsaVik",
            "ElneNor",
            "NorbeVo",
        };
        Java = new List<string>
        {
            "pelvator-processor.jar",
        };

    }

    [JsonIgnore]
    public List<string> Executables { get; set;}

    [JsonIgnore]
    public List<string> Java { get; set; }

   
}
