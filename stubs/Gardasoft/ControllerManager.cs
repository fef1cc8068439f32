// Plain stand-in for the Gardasoft SDK's controller manager (a device SDK): one shared instance
// whose discovery finds the one stand-in controller (four channels), as no Gardasoft hardware is
// reachable here.
using System.Collections.Generic;
using Gardasoft.Controller.API.Interfaces;

namespace Gardasoft.Controller.API.Managers
{
    public class ControllerManager
    {
        private static ControllerManager _instance;

        private ControllerManager()
        {
        }

        public static ControllerManager Instance() => _instance ?? (_instance = new ControllerManager());

        public APIInfo APIInfo { get; } = new APIInfo();

        public List<IController> Controllers { get; } = new List<IController>();

        private readonly IController _standInController = new StandInController(1, 4);

        /// <summary>
        /// Searches the network for controllers; the stand-in finds its one controller.
        /// </summary>
        public void DiscoverControllers()
        {
            Controllers.Clear();
            Controllers.Add(_standInController);
        }
    }

    public class APIInfo
    {
        public string Version => typeof(APIInfo).Assembly.GetName().Version.ToString();
    }

    public enum SaveMode
    {
        SaveAll
    }
}
