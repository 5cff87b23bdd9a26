/*
 * Command-line controller that schedules, removes, queries or runs once a battery voltage check.
 * Main parses -o, --hour, --day and --boot into Options and dispatches on the -o number. Start
 * creates a Windows scheduled task, stop deletes it and status queries it. Detect-once calls the
 * native GetBatteryStatus directly. All scheduled-task work goes through ExecuteCommand, which
 * runs schtasks via cmd.exe and turns any stderr text into an exception. Every task operation uses
 * the one shared taskName, so a new schedule replaces the previous one rather than adding a
 * second.
 */
using CommandLine;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace mx_batdet_ctl
{
    class Program
    {
        /// <summary>
        /// Numeric values match the -o argument; Main casts each to int to compare it against the
        /// parsed uint?.
        /// </summary>
        enum Batdet_Options
        {
            START_STATUS = 1,
            STOP_STATUS = 2,
            GET_STATUS = 3,
            DETECT_ONCE = 4
        }

        /// <summary>
        /// Shared by the create, delete and query commands so all three act on the same scheduled
        /// task.
        /// </summary>
        static readonly string taskName = "BatteryDetectTask";
        /// <summary>
        /// Program the scheduled task launches; it is placed inside the quoted /tr argument of
        /// every create command.
        /// </summary>
        static readonly string exePath = "\\\"C:\\Program Files\\Selmeria\\MxBatteryDetect\\LowVoltageWarning.exe\"\\";

        /// <summary>
        /// Native check used by option 4; Main treats a return of 0 as low voltage and any other
        /// value as normal.
        /// </summary>
        [DllImport("mxbatdet.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern int GetBatteryStatus();

        /// <summary>
        /// Every property is a nullable uint left null when its switch is absent, which is how Main
        /// tells a missing value from an explicit 0.
        /// </summary>
        class Options
        {
            [Option('o', Default = null, HelpText = "-o <#Option>")]
            public uint? Option { get; set; }

            [Option("hour", Default = null, HelpText = "--hour <#Battery detection time>")]
            public uint? Hour { get; set; }

            [Option("day", Default = null, HelpText = "--day <#Battery detection day of week>")]
            public uint? Day { get; set; }

            [Option("boot", Default = null, HelpText = "--boot <#Detect battery after every boot>")]
            public uint? Boot { get; set; }
        }

        /// <summary>
        /// Builds and runs a schtasks /create command with a daily or weekly trigger. A day of 0
        /// means daily, and 1 to 7 map Monday to Sunday. Any other day throws, and the catch below
        /// reports it instead of letting it propagate. Example: hour 8, day 1 gives "/sc weekly /d
        /// MON /st 08:00".
        /// </summary>
        private static void SetTaskManager(int hour, int day)
        {
            try
            {
                string triggerTime;
                if (day == 0)
                {
                    // The {hour:00} format pads to two digits, so hour 8 becomes 08:00.
                    triggerTime = $"/sc daily /st {hour:00}:00";
                }
                else
                {
                    string triggerDay;
                    switch (day)
                    {
                        case 1: triggerDay = "MON"; break;
                        case 2: triggerDay = "TUE"; break;
                        case 3: triggerDay = "WED"; break;
                        case 4: triggerDay = "THU"; break;
                        case 5: triggerDay = "FRI"; break;
                        case 6: triggerDay = "SAT"; break;
                        case 7: triggerDay = "SUN"; break;
                        default:
                            throw new ArgumentException("Invalid parameter: day");
                    }
                    triggerTime = $"/sc weekly /d {triggerDay} /st {hour:00}:00";
                }

                string parameter = $"/tn \"{taskName}\" /tr \"{exePath}\" /RL HIGHEST";
                // /f overwrites an existing task of the same name without prompting, so re-running
                // option 1 changes the schedule in place.
                string command = $"schtasks /create {triggerTime} {parameter} /f";
                ExecuteCommand(command);
                Console.WriteLine("RTC battery detection setting completed");
            }
            catch (Exception e)
            {
                // Failures are only printed; unlike DeleteTaskManager, the create paths leave the
                // exit code unchanged.
                Console.WriteLine($"Start detecting RTC battery fail: {e.Message}");
            }
        }
        /// <summary>
        /// Runs the command through cmd.exe /c with no window and returns its full standard output.
        /// Standard output and then standard error are read to the end before waiting for exit. Any
        /// non-whitespace text on standard error becomes an exception. The exit code is never
        /// examined, so a command that fails without writing to stderr is treated as a success.
        /// </summary>
        private static string ExecuteCommand(string command)
        {
            using (var process = new Process())
            {
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.Arguments = "/c " + command;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();

                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (!string.IsNullOrWhiteSpace(error))
                    throw new Exception($"Execute command fail: {error}");

                return output;
            }
        }
        /// <summary>
        /// Same flow as SetTaskManager but with an /sc onlogon trigger, so the task runs at each
        /// user logon. Because it reuses taskName with /f, it replaces any daily or weekly
        /// schedule.
        /// </summary>
        private static void SetTaskManagerBoot()
        {
            try
            {
                string triggerTime = $"/sc onlogon";
                string parameter = $"/tn \"{taskName}\" /tr \"{exePath}\" /RL HIGHEST";
                string command = $"schtasks /create {triggerTime} {parameter} /f";
                ExecuteCommand(command);
                Console.WriteLine("RTC battery detection setting completed");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Start detecting RTC battery fail: {e.Message}");
            }
        }
        private static void DeleteTaskManager()
        {
            try
            {
                // /f suppresses the confirmation prompt schtasks would otherwise wait for, which
                // matters because no input is supplied to the process.
                string command = $"schtasks /delete /tn \"{taskName}\" /f";
                ExecuteCommand(command);
                Console.WriteLine("RTC battery detection stopped");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Stop detecting RTC battery fail: {e.Message}");
                // Unlike the create paths, a failed delete also ends the tool with exit code 1.
                Environment.ExitCode = 1;
            }
        }
        /// <summary>
        /// Returns true when the schtasks query prints anything to stdout. If the query writes an
        /// error, ExecuteCommand throws and the catch turns that into false, so a missing task and
        /// a failed query look the same.
        /// </summary>
        private static bool CheckTaskManager()
        {
            string command = $"schtasks /query /tn \"{taskName}\"";

            try
            {
                string output = ExecuteCommand(command);
                return !string.IsNullOrWhiteSpace(output);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Prints help text only; Main calls it when -o is absent or is not one of the four option
        /// values.
        /// </summary>
        static void ShowUsage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("\tmx-batdet-ctl <-o #option>");
            Console.WriteLine("\tmx-batdet-ctl <-o #option> <--hour>");
            Console.WriteLine("\tmx-batdet-ctl <-o #option> <--hour> <--day>");
            Console.WriteLine("\tmx-batdet-ctl <-o #option> <--boot>");
            Console.WriteLine("OPTIONS:");
            Console.WriteLine("\t-o <#option>");
            Console.WriteLine("\t\t1 --> Start to detect RTC battery");
            Console.WriteLine("\t\t2 --> Stop detecting RTC battery");
            Console.WriteLine("\t\t3 --> Confirm detection setting");
            Console.WriteLine("\t\t4 --> Detect RTC battery status once");

            Console.WriteLine("\t--hour");
            Console.WriteLine("\t\tSet the time to detect RTC battery on the day(Range: 0-23)");

            Console.WriteLine("\t--day");
            Console.WriteLine("\t\tSet the day to detect RTC battery in a week(Range: 1-7)");

            Console.WriteLine("\t--boot");
            Console.WriteLine("\t\tSet battery detection to run after every boot");
            Console.WriteLine("\t\t1 --> Enable\n");

            Console.WriteLine("Example:");
            Console.WriteLine("\tSet to detect once every day at 8 AM.");
            Console.WriteLine("\t# brinofen-batdet-ctl -o 1 --hour 8");

            Console.WriteLine("\tSet to detect once every Monday at 8 AM.");
            Console.WriteLine("\t# brinofen-batdet-ctl -o 1 --hour 8 --day 1");

            Console.WriteLine("\tSet battery detection to run after every boot");
            Console.WriteLine("\t# brinofen-batdet-ctl -o 1 --boot 1");

            Console.WriteLine("\tStop detecting RTC battery");
            Console.WriteLine("\t# brinofen-batdet-ctl -o 2");

            Console.WriteLine("\tConfirm detection setting");
            Console.WriteLine("\t# brinofen-batdet-ctl -o 3");

            Console.WriteLine("\tDetect RTC battery status once");
            Console.WriteLine("\t# brinofen-batdet-ctl -o 4");
        }
        /// <summary>
        /// Parser.Default reports parse errors itself, and the lambda runs only on a successful
        /// parse. For option 1, --boot 1 takes priority over --hour and --day. Otherwise --day with
        /// --hour gives a weekly task, and --hour alone gives a daily one. --day without --hour
        /// falls through to the failure message.
        /// </summary>
        static void Main(string[] args)
        {
            Parser.Default.ParseArguments<Options>(args)
                .WithParsed(opts =>
                {
                    if (opts.Option != null)
                    {
                        if (opts.Option == (int)Batdet_Options.START_STATUS)
                        {
                            if (opts.Boot == 1) //Run every boot
                            {
                                SetTaskManagerBoot();
                            }
                            else if (opts.Day != null && opts.Hour != null)
                            {
                                // These checks run only when both values are given; for example,
                                // --hour 24 --day 1 prints the range error, and no task is
                                // created.
                                if (opts.Day > 7 || opts.Day < 1 || opts.Hour > 23 || opts.Hour < 0) //Time Range
                                {
                                    Console.WriteLine("[FAIL]: Time is out of range");
                                    return;
                                }

                                SetTaskManager((int)opts.Hour, (int)opts.Day);
                            }
                            else if (opts.Day == null && opts.Hour != null)
                            {
                                // Passing day 0 selects the daily trigger in SetTaskManager.
                                SetTaskManager((int)opts.Hour, 0);
                            }
                            else
                            {
                                Console.WriteLine("[FAIL]: No time entered or boot option is not enable");
                            }
                        }
                        else if (opts.Option == (int)Batdet_Options.STOP_STATUS)
                        {
                            DeleteTaskManager();
                        }
                        else if (opts.Option == (int)Batdet_Options.GET_STATUS)
                        {
                            // The message reflects only whether the task exists, not the battery's
                            // state.
                            if (CheckTaskManager())
                                Console.WriteLine("RTC battery detection in progress");
                            else
                                Console.WriteLine("RTC battery is not detected");
                        }
                        else if (opts.Option == (int)Batdet_Options.DETECT_ONCE)
                        {
                            // Queries the native library immediately; no scheduled task is
                            // involved.
                            if (GetBatteryStatus() == 0)
                            {
                                Console.WriteLine("Low voltage, please replace the RTC battery soon!");
                            }
                            else
                            {
                                Console.WriteLine("Normal voltage");
                            }
                        }
                        else
                        {
                            // Reached for -o 0 or any value above 4.
                            Console.WriteLine("Wrong command\n");
                            ShowUsage();
                        }
                    }
                    else
                    {
                        ShowUsage();
                    }
                });
        }
    }
}
