// Stand-in for the product's setup program: records the arguments it was started with.
using System;
using System.IO;

class Program
{
	// One line per start, in the file named by INSTALLER_ARGS_LOG, else in <exe>.args.log beside itself.
	static void Main(string[] args)
	{
		var log = Environment.GetEnvironmentVariable("INSTALLER_ARGS_LOG") ?? typeof(Program).Assembly.Location + ".args.log";
		File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);
	}
}
