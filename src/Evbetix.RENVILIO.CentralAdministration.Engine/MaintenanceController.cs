/*
 * Tells the engine host to run MaintenanceWorker as its maintenance worker and that the worker
 * needs the data layer.
 */
using System;

using Matrix42.Engines;
using Matrix42.Engines.Contracts;
using Matrix42.Engines.Contracts.DataContracts;

namespace Evbetix.RENVILIO.CentralAdministration.Engine
{
  public class MaintenanceController : EngineController
  {
    protected override Type WorkerType => typeof(MaintenanceWorker);
    protected override EngineWorkerType EngineWorkerType => Matrix42.Engines.Contracts.DataContracts.EngineWorkerType.Maintenance;
    protected override bool NeedDatalayer => true;
  }
}
