/*
 * Builds the user part of the daemon's initial data: every other user, plus the current user, each
 * with name, colour and a local icon path. Both methods find the icon the same way, using the file
 * cached under its Sha1 or else the stored Base64 data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Files;
using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Serialization;
using DaemonComponents.Controllers.Interfaces;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using Selbeto.Communication.Api.MessageBodies;
using static Selbeto.Communication.Api.MessageBodies.DA_InitDataSerialization;

namespace DaemonComponents.Controllers
{
  public class UsersController : BaseController, IUsersController
	{
    public UsersController(IDaemonParameters daemonParameters, IUserDataPersister userDataPersister, ILogger logger)
      : base(userDataPersister.PersistenceBackend, daemonParameters, userDataPersister, logger)
    {
    }

    public List<UserSerialization> GetInitData(Guid me, IQueryExecutor queryExecutor)
    {
      IEnumerable<UserStruct> users = UserDataPersister.UsersPersister.GetAll(queryExecutor);
      // The current user, passed in as me, is left out of the list.
      return users.Where(u => u.Urn != me).Select(u =>
      {
        Icon icon = null;
        // Users without a Sha1 get no Icon object, so their serialized icon is an empty string.
        if (!string.IsNullOrEmpty(u.Sha1))
        {
          icon = new Icon(DaemonParameters.IconCacheFolder);

          try
          {
            // Looks for an icon already cached under the Sha1. IconNotFoundOnDrive switches to the
            // stored Base64 data, and any other error propagates to the caller.
            u.Icon = Icon.GetIconPathFromSha1(icon.IconFolder, u.Sha1);
          }
          catch (IconNotFoundOnDrive)
          {
            icon.Base64 = u.Base64;
            u.Icon = icon.GetIconPath();
          }
        }

        UserSerialization user = new UserSerialization
        {
          urn = u.Urn,
          name = u.Name,
          icon = icon == null ? "" : u.Icon,
          colour = u.Colour
        };
        
        return user;
      }).ToList();
    }

    public MeSerialization GetMeInitData(IQueryExecutor queryExecutor)
    {
      // Reads the single current-user record; unlike GetInitData, it adds the creation and update
      // times and the email.
      MeStruct user = UserDataPersister.MePersister.Get(queryExecutor);
      Icon icon = null;
      if (!string.IsNullOrEmpty(user.UserStruct.Sha1))
      {
        icon = new Icon(DaemonParameters.IconCacheFolder);

        try
        {
          user.UserStruct.Icon = Icon.GetIconPathFromSha1(icon.IconFolder, user.UserStruct.Sha1);
        }
        catch (IconNotFoundOnDrive)
        {
          icon.Base64 = user.UserStruct.Base64;
          user.UserStruct.Icon = icon.GetIconPath();
        }
      }

      MeSerialization me = new MeSerialization
      {
        urn = user.UserStruct.Urn,
        name = user.UserStruct.Name,
        icon = icon == null ? "" : user.UserStruct.Icon,
        colour = user.UserStruct.Colour,
        createdAt = user.CreatedAt,
        updatedAt = user.UpdatedAt,
        email = user.Email,
      };

      return me;
    }

  }
}
