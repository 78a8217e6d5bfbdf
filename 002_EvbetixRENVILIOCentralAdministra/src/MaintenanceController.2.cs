using update4u.SPS.Engines;
using System;

namespace Evbetix.RENVILIO.CentralAdministration.Engine
{
    public class MaintenanceController : EngineController
    {
        [Obsolete]
        protected override bool NeedDatalayer
        {
            get
            {
                return true;
            }
        }

        protected override bool UseSharedWorker
        {
            get
            {
                return false;
            }
        }

        protected override Type WorkerType
        {
            get
            {
                return typeof(MaintenanceWorker);
            }
        }
    }
}
