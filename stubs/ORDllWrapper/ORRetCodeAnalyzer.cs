// Stand-in for the console recovery engine's result codes (ORDllWrapper): what each code of the
// stand-in wrapper means.
namespace ORDllWrapper
{
    /// <summary>Explains the result codes of <see cref="ORWrapperBase.RunRecover"/>.</summary>
    public static class ORRetCodeAnalyzer
    {
        /// <summary>The input holds no data to recover (NDR).</summary>
        public const int NdrCode = 4;
        /// <summary>The input cannot be read as a source file.</summary>
        public const int InputError = -1;
        /// <summary>The output cannot be written.</summary>
        public const int OutputError = -2;
        /// <summary>Stopped by the break flag.</summary>
        public const int Broken = -1000;
        /// <summary>Stopped by the time limit ({0} seconds).</summary>
        public const int TimedOut = -3000;

        /// <summary>The message of a code and whether it is a success.</summary>
        public static void GetCodeInfo(int code, ref string message, ref bool success)
        {
            success = code == 0;
            switch (code)
            {
                case 0:
                    message = "Recovery completed successfully.";
                    break;
                case NdrCode:
                    message = "No data to recover was found in the file.";
                    break;
                case InputError:
                    message = "The file cannot be read: it is damaged beyond recovery or of an unsupported type.";
                    break;
                case OutputError:
                    message = "The recovered data cannot be written to the output folder.";
                    break;
                case Broken:
                    message = "Recovery was stopped.";
                    break;
                case TimedOut:
                    message = "Recovery was stopped after the time limit of {0} seconds.";
                    break;
                default:
                    message = "Recovery failed with error code " + code + ".";
                    break;
            }
        }

        /// <summary>True for the code of an input without data.</summary>
        public static bool IsCodeNdr(int code) => code == NdrCode;
    }
}
