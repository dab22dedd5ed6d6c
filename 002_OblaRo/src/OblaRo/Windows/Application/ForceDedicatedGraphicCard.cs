namespace OblaRo.Windows.Application
{

    //http://developer.download.nvidia.com/devzone/devcenter/gamegraphics/files/OptimusRenderingPolicies.pdf
    //http://support.amd.com/en-us/kb-articles/Pages/AMDPowerXpressRequesthighperformance.aspx
    //Force any laptop using integrated vidoe to use main GPU. Much faster PDF renders


    /// <summary>
    /// http://docs.nvidia.com/gameworks/content/technologies/desktop/optimus.htm
    /// </summary>
    public class ForceDedicatedGraphicCard
    {
        /// <summary>
        /// This parameter forces usage of the NVIDIA GPU on Optimus platform systems
        /// </summary>
        public static int NvOptimusEnablement() { return 0x00000001; }

        /// <summary>
        ///AMD AMD PowerXpress requesthighperformance
        ///Application developers can set a flag inside the application. 
        ///PowerXpress uses this flag to allow the user to always request high performance when running this application. 
        ///This flag is useful for graphically intensive applications that are better suited to Discrete graphics, 
        ///but that are not included in the application profile list.
        /// </summary>
        public static uint AmdPowerXpressRequestHighPerformance() { return 0x00000001; }
    }
}
