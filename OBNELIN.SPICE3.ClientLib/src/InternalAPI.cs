/*
 * Groups low-level controller commands that sit outside the feature APIs, and holds a FileAPI
 * instance for file transfers. ExecuteCommand lets a caller send any command name with arbitrary
 * arguments.
 */
using System;
using System.Collections.Concurrent;

using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.SPICE3.ClientLib
{
    public class InternalAPI : Spice3API
    {
        internal FileAPI File { get; private set; }

        public InternalAPI(ClientAPI client) : base(client)
        {
            // The FileAPI shares this instance's ClientAPI, so file transfers go through the same
            // adapter.
            File = new FileAPI(client);
        }

        [SPICE3APICALL]
        public void ResetExecution()
        {
            Client.Adapter.Call("ResetExecution");
        }

        [SPICE3APICALL]
        public void EnableLaserSyncLoopback(bool enable)
        {
            Client.Adapter.Call("EnableLaserSyncLoopback", enable);
        }

        [SPICE3APICALL]
        public void Comment(string comment)
        {
            Client.Adapter.Call("Comment", comment);
        }

        [SPICE3APICALL]
        public T ExecuteCommand<T>(String call, params Object[] args)
        {
            // A null or empty args array selects the parameterless Call overload, so no empty
            // argument list is forwarded with the command name.
            if ((args == null) || (args.Length == 0))
                return Client.Adapter.Call<T>(call);
            return Client.Adapter.Call<T>(call, args);
        }

        [SPICE3APICALL]
        public void ExecuteCommand(String call, params Object[] args)
        {
            if ((args == null) || (args.Length == 0))
                Client.Adapter.Call(call);
            else
                Client.Adapter.Call(call, args);
        }

        [SPICE3APICALL]
        public void ClearDriverStat()
        {
            Client.Adapter.Call("ClearDriverStat");
        }

        [SPICE3APICALL]
        public String GetDriverStat()
        {
            return Client.Adapter.Call<String>("GetDriverStat");
        }
    }
}
