/*
 * Builds the structure part of the daemon's initial data. GetInitData reads every stored structure
 * through the caller's query executor. It copies each structure's hosting and creation fields into
 * a StructureSerialization and adds freespace coordinates from the hosted entity's layout data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Serialization;
using DaemonComponents.Controllers.Interfaces;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using Selbeto.Communication.Api.MessageBodies;
using static Selbeto.Communication.Api.MessageBodies.DA_InitDataSerialization;
using Selbeto.Data.Enums;

namespace DaemonComponents.Controllers
{
  public class StructuresController : BaseController, IStructuresController
  {
    public StructuresController(IDaemonParameters daemonParameters, IUserDataPersister userDataPersister, ILogger logger)
      : base(userDataPersister.PersistenceBackend, daemonParameters, userDataPersister, logger)
    {
    
    }

    public  const string KeyProperties = "properties";

    /// <summary>
    /// Errors are logged, not thrown. If reading or mapping fails partway, the structures already
    /// mapped are returned and the rest are dropped; if the read itself fails, the list is empty.
    /// </summary>
    public List<StructureSerialization> GetInitData(IQueryExecutor queryExecutor)
    {
      var initData = new List<StructureSerialization>();

      try
      {
        IEnumerable<StructureStruct> structures = UserDataPersister.StructurePersister.GetAll(queryExecutor);

        foreach (StructureStruct structure in structures)
        {
          StructureSerialization structureData = new StructureSerialization
          {
            hostedEntity = structure.HostedEntity,
            hostContainer = structure.HostContainer,
            createdByUser = structure.CreatedByUser,
            inTheme = structure.CreatedInTheme,
            localCreatedAt = structure.LocalCreatedAt,
            globalCreatedAt = structure.GlobalCreatedAt,
            gesture = structure.Gesture,
            actingInTheNameOf = structure.ActingInTheNameOf,
          };

          // Only freespace layouts count. Each matching entry replaces layoutData, so with several
          // matches the last one's values remain; with none, layoutData is left unset.
          foreach (LayoutDataStruct layoutData in structure.HostedEntityLayoutData.Where(ld => ld.HostContainerLayoutType == ContainerLayoutTypeEnum.freespace))
          {
            structureData.layoutData = new StructureDeserialization.LayoutData
            {
              freespace = new StructureDeserialization.LayoutData.Freespace
              {
                localUpdatedAt = layoutData.LocalUpdatedAt,
                globalUpdatedAt = layoutData.GlobalUpdatedAt
              }
            };

            int x;
            int y;

            // x and y are copied only when the properties hold them; a missing key leaves that
            // coordinate at its default.
            if (layoutData.LayoutDataProperties.TryGetValue("x", out x))
              structureData.layoutData.freespace.x = x;

            if (layoutData.LayoutDataProperties.TryGetValue("y", out y))
              structureData.layoutData.freespace.y = y;

          }

          initData.Add(structureData);
        }
      }
      catch (System.Exception e)
      {
        Logger.Log(LoggerMessageTypes.Error, exception: e);
      }

      return initData;
    }

  }
}
