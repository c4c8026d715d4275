using System;
using System.IO;
using Logger;

// Opens a log named Example in the folder given on the command line, writes one entry of each
// severity in each form, closes it and prints the path of the file it wrote.
string sPath = args[0];
Directory.CreateDirectory(sPath);
CLogger logger = new CLogger();
logger.Initialize(sPath, "Example");
logger.LogInformation("The example has started.");
logger.LogWarning("This is a warning.");
logger.LogError("This is an error.");
logger.LogInformation("Program", "Main", "An entry with its class and method.");
logger.LogWarning("Program", "Main", "A warning with its class and method.");
logger.LogError("Program", "Main", "An error with its class and method.");
logger.Terminate();
Console.WriteLine(Path.Combine(sPath, "Example_" + DateTime.Now.ToString("dd-MM-yy") + "_001.log"));
