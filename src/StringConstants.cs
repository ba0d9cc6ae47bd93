namespace CcWanPipesClientLib
{
    /// <summary>
    /// PRODUCT_ARGS and CONFIG_OVERRIDE_ARG are repeated in CcWanPipesClient as literals, one
    /// argument a line, rather than referenced, so a change to them here does not reach the
    /// command line.
    /// </summary>
    public class StringConstants
    {
        public const string CCRC_EXECUTABLE     = "ctexplorer.exe";
        public const string ECLIPSE_EXECUTABLE  = "eclipse.exe";
        public const string DEBUG_ARGS          = "-clean -debug ";
        public const string LANG_ARG            = "-nl ";

        public const string LAUNCH_ARGS         = " --launcher.ini \"{0}\"";
        /// <summary>
        /// {0} is the folder holding this assembly.
        /// </summary>
        public const string LAUNCH_CONFIG_FILE  = "{0}\\ccvsrtcintegration.ini";
        public const string PRODUCT_ARGS        = " -nosplash -product com.ibm.rational.team.client.integration.product -application com.ibm.rational.team.client.integration.application";
        public const string CONFIG_OVERRIDE_ARG = " -configuration @user.home/.Rational/CTE8/integration -data @user.home/.Rational/CTE8/workspace";
        public const string LISTENER_VM_ARGS    = " -vmargs -Dcom.ibm.rational.team.client.integration.inputpipe={0} -Dcom.ibm.rational.team.client.integration.outputpipe={1}";

        /// <summary>
        /// Prefix for local named pipes; a GUID is appended to it.
        /// </summary>
        public const string PIPE_PREFIX = @"\\.\pipe\";
    }
}
