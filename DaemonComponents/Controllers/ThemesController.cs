/*
 * Turns theme messages from the local application and from the sync server into stored changes,
 * and builds the reply and notification bodies that go back out. Themes, their two spaces,
 * intendants and participants get local Guids here, and the server later supplies global urns for
 * them. The three init-data readers map every stored row to its serialization type. Create,
 * Update, Delete and Invite each have three entry points: a FromApplication method that persists a
 * local request and returns the app response, the sync request and two flags; an ...edFromServer
 * method that applies the server's acknowledgement of that request; and a FromServer method that
 * applies a broadcast made elsewhere. Writes are queued on one transaction per call and applied by
 * Execute; failures are logged and rethrown as PersistenceException, and some broadcast cases
 * return a status code instead.
 */
using DaemonComponents.Communication.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using Selbeto.Communication.Api.MessageBodies;
using DaemonComponents.Controllers.Interfaces;
using Selbeto.Communication.Api;
using Common.Files;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using System.IO;
using DaemonComponents.LocalState.Persisters.Interfaces;
using static Selbeto.Communication.Api.MessageBodies.DA_InitDataSerialization;
using Common.Persistence.Interfaces;
using Selbeto.Data;
using Selbeto.Data.Enums;
using Selbeto.Communication.Api.Common;
using DaemonComponents.Communication.Local;
using Common.Logger;
using Selbeto.Communication;

namespace DaemonComponents.Controllers
{
	// All functions expect well-formed, consistent and complete messages
	// Well-formed and complete messages are pre-handled by the communication layer
	// Inconsist messages are handled within the application layer
	public class ThemesController : BaseController, IThemesController, IGetGlobalUrnController
    {
		#region Boilerplate
		/// <summary>
		/// The base controller receives the user data persister's own persistence backend as its
		/// backend.
		/// </summary>
		public ThemesController(IDaemonParameters daemonParameters, IUserDataPersister userDataPersister, ILogger logger)
			: base(userDataPersister.PersistenceBackend, daemonParameters, userDataPersister, logger) { }
		/// <summary>
		/// Any failure while reading or mapping is logged, and the method then returns an empty
		/// list. ToList only assigns result after every theme has mapped, so a partial list is
		/// never returned.
		/// </summary>
		public List<ThemeSerialization> GetInitData(IQueryExecutor queryExecutor)
		{
			var result = new List<ThemeSerialization>();

			try
			{
				var themes = UserDataPersister.ThemesPersister.GetAll(queryExecutor);

				result = themes.Select(t =>
				{
					Icon icon = null;
					// Only themes with a stored Sha1 get an Icon object. That non-null icon is
					// what makes the serialized icon field carry t.Icon rather than an empty
					// string.
					if (!string.IsNullOrEmpty(t.Sha1))
					{
						icon = new Icon(DaemonParameters.IconCacheFolder);
						try
						{
							// The cached file is looked up by its Sha1 first. Only when the lookup
							// throws IconNotFoundOnDrive is the icon rebuilt from the Base64
							// stored with the theme, and its path taken from that.
							t.Icon = Icon.GetIconPathFromSha1(icon.IconFolder, t.Sha1);
						}
						catch (IconNotFoundOnDrive)
						{
							icon.Base64 = t.Base64;
							t.Icon = icon.GetIconPath();
						}
					}

					return new ThemeSerialization
					{
						urn = t.GlobalUrn,
						localUrn = t.LocalUrn,
						name = t.Name,
						icon = icon == null ? "" : t.Icon,
						colour = t.Colour,
						publicSpace = t.PublicSpace,
						privateSpace = t.PrivateSpace,
						createdByUser = t.CreatedBy,
						updatedByUser = t.UpdatedBy,
						localCreatedAt = t.LocalCreatedAt,
						globalCreatedAt = t.GlobalCreatedAt,
						localUpdatedAt = t.LocalUpdatedAt,
						globalUpdatedAt = t.GlobalUpdatedAt
					};
				}).ToList();
			}
			catch (Exception e)
			{
				Logger.Log(LoggerMessageTypes.Error, null, null, null, e);
			}

			return result;
		}
		/// <summary>
		/// Each participant becomes a user urn paired with the theme's local urn and a creation
		/// time. A failure is logged and yields an empty list, just as GetInitData does.
		/// </summary>
		public List<Participant> GetParticipantsInitData(IQueryExecutor queryExecutor)
		{
			var result = new List<Participant>();

			try
			{
				var participants = UserDataPersister.ParticipantsPersister.GetAll(queryExecutor);

				result = participants.Select(m =>
				{
					return new Participant
					{
						user = m.UserUrn,
						theme = m.ThemeLocalUrn,
						createdAt = m.CreatedAt
					};
				}).ToList();
			}
			catch (Exception e)
			{
				Logger.Log(LoggerMessageTypes.Error, null, null, null, e);
			}

			return result;
		}
		/// <summary>
		/// Intendants are mapped the same way as participants. A read or mapping failure is logged
		/// and returns an empty list.
		/// </summary>
		public List<Intendant> GetIntendantsInitData(IQueryExecutor queryExecutor)
		{
			var result = new List<Intendant>();

			try
			{
				var intendants = UserDataPersister.IntendantsPersister.GetAll(queryExecutor);

				result = intendants.Select(i =>
				{
					return new Intendant
					{
						user = i.IntendantUrn,
						theme = i.ThemeLocalUrn,
						createdAt = i.CreateAt
					};
				}).ToList();
			}
			catch (Exception e)
			{
				Logger.Log(LoggerMessageTypes.Error, null, null, null, e);
			}

			return result;
		}
		#endregion

		#region Create

		// Order : theme, private space, public space,
		public Tuple<CreateTheme_LOCRES_DA, CreateTheme_SYNREQ_DS, bool, bool> CreateFromApplication(CreateTheme_LOCREQ_AD messageBody, LocalUserStruct localActiveUser)
		{
			// The theme and both of its spaces get fresh local urns here. Their global urns stay
			// Guid.Empty until CreatedFromServer stores the values the server assigns.
			var themeLocalUrn = Guid.NewGuid();
			var privateSpaceLocalUrn = Guid.NewGuid(); 
			var publicSpaceLocalUrn = Guid.NewGuid();
			var localDateTime = LocalHub.GetCurrentDateTime();

			Icon icon = null;
			// An icon is taken only from a non-empty path that exists on disk. Otherwise the theme
			// is stored with an empty Sha1 and Base64, and both outgoing messages carry an empty
			// icon.
			if (!string.IsNullOrEmpty(messageBody.icon) && File.Exists(messageBody.icon))
			{
				icon = Icon.FromFile(messageBody.icon, DaemonParameters.IconCacheFolder, true);
			}

			// Get lang preference from database
			object lang;
			// TryGetValue leaves lang null when the user has no "lang" parameter, so that case
			// falls back to LangEnum.Uninitialized.
			localActiveUser.Parameters.TryGetValue("lang", out lang);
			LangEnum localActiveUserLang = lang == null ? LangEnum.Uninitialized : LangEnumValues.ToEnum(lang.ToString());

			// Shorten name if necessary
			if (!string.IsNullOrEmpty(messageBody.name)) messageBody.name = messageBody.name.Length > 64 ? messageBody.name.Substring(0, 64) : messageBody.name;

			// Both messages below carry the name after the 64-character cut above. A 70-character
			// name keeps only its first 64 characters; a null or empty name is passed through
			// unchanged.
			CreateTheme_LOCRES_DA toReturnToApp;
			CreateTheme_SYNREQ_DS notification;

			try
			{
				// The theme, its private and public containers and the creator's intendant record
				// are all queued on this one transaction. None of them is applied until Execute
				// runs, so a failure in any Create call leaves none of them stored.
				var transaction = PersistenceBackend.MakeTransaction(localActiveUser.Urn);

				// Only the local creation time is set on the new theme. The global urn is
				// Guid.Empty, and the other timestamps are DateTime.MinValue.
				UserDataPersister.ThemesPersister.Create(themeLocalUrn, Guid.Empty, localActiveUser.Urn, Guid.Empty, localDateTime, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, publicSpaceLocalUrn, privateSpaceLocalUrn, icon == null ? "" : icon.Sha1, icon == null ? "" : icon.Base64, messageBody.colour, messageBody.name, transaction);
				// The private and public containers differ only in their visibility. Both use the
				// Private publishing strategy and the freespace layout, start with empty name and
				// parameter dictionaries, and get the user's language for both language arguments.
				UserDataPersister.ContainersPersister.Create(privateSpaceLocalUrn, Guid.Empty, localDateTime, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, new Dictionary<LangEnum, string>(), themeLocalUrn, PublishingStrategyEnum.Private, DateTime.MinValue, DateTime.MinValue, new Dictionary<string, object>(), ContainerLayoutTypeEnum.freespace, ThemeSpaceVisibilityEnum.Private, transaction, localActiveUserLang, localActiveUserLang);
				UserDataPersister.ContainersPersister.Create(publicSpaceLocalUrn, Guid.Empty, localDateTime, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, new Dictionary<LangEnum, string>(), themeLocalUrn, PublishingStrategyEnum.Private, DateTime.MinValue, DateTime.MinValue, new Dictionary<string, object>(), ContainerLayoutTypeEnum.freespace, ThemeSpaceVisibilityEnum.Public, transaction, localActiveUserLang, localActiveUserLang);
				// The intendant record makes the creating user intendant of the new theme.
				// DeleteFromApplication requires this before it will delete a theme.
				UserDataPersister.IntendantsPersister.Create(themeLocalUrn, localActiveUser.Urn, localDateTime, transaction);

				transaction.Execute();
			}
			catch (Exception e)
			{
				// The original exception is only logged. The caller receives a
				// PersistenceException whose message is the request body's ToString().
				Logger.Log(LoggerMessageTypes.Error, null, null, null, e);
				throw new PersistenceException(messageBody.ToString());
			}

			// The sync request sends the icon's Base64 content and local urns only, because the
			// server has not yet assigned any global urns.
			notification = new CreateTheme_SYNREQ_DS()
			{
				icon = icon == null ? "" : icon.Base64,
				localUrn = themeLocalUrn,
				name = messageBody.name,
				colour = messageBody.colour,

				situation = new Situation_SYNREQ_DS()
				{
					localDateTime = localDateTime,
					byUser = localActiveUser.Urn,
				},
				privateSpace = new CreateTheme_SYNREQ_DS.Container
				{
					localUrn = privateSpaceLocalUrn,
					themeSpaceLayoutType = ContainerLayoutTypeEnum.freespace
				},
				publicSpace = new CreateTheme_SYNREQ_DS.Container
				{
					localUrn = publicSpaceLocalUrn,
					themeSpaceLayoutType = ContainerLayoutTypeEnum.freespace
				},
			};

			// The app gets the cached icon's file path rather than its Base64, along with the same
			// local urns and timestamp as the sync request.
			toReturnToApp = new CreateTheme_LOCRES_DA()
			{
				icon = icon == null ? "" : icon.GetIconPath(),
				localUrn = themeLocalUrn,
				name = messageBody.name,
				colour = messageBody.colour,

				situation = new Situation_LOCRES_DA()
				{
					localDateTime = localDateTime,
					byUser = localActiveUser.Urn,
				},
				privateSpace = new CreateTheme_LOCRES_DA.Container
				{
					localUrn = privateSpaceLocalUrn,
					themeSpaceLayoutType = ContainerLayoutTypeEnum.freespace
				},
				publicSpace = new CreateTheme_LOCRES_DA.Container
				{
					localUrn = publicSpaceLocalUrn,
					themeSpaceLayoutType = ContainerLayoutTypeEnum.freespace
				},
			};

			// Both flags are false: a new theme refers to nothing that could still be missing a
			// global urn.
			return Tuple.Create(toReturnToApp, notification, false, false);
		}

		/// <summary>
		/// Applies the server's acknowledgement of a create this daemon sent. The server's global
		/// urns for the theme and both spaces are stored against the local urns echoed back,
		/// together with one global creation time.
		/// </summary>
		public Tuple<CreateTheme_SYNRES_DA, int> CreatedFromServer(CreateTheme_SYNRES_SD messageBody, Guid activeUserUrn)
		{
			try
			{
				var transaction = PersistenceBackend.MakeTransaction(activeUserUrn);

				UserDataPersister.ThemesPersister.SetGlobalUrn(messageBody.localUrn, messageBody.urn, transaction);
				UserDataPersister.ThemesPersister.SetGlobalCreatedAt(messageBody.localUrn, messageBody.situation.globalDateTime, transaction);
				UserDataPersister.ContainersPersister.SetGlobalUrn(messageBody.privateSpaceLocalUrn, messageBody.privateSpaceUrn, transaction);
				// The global creation time of each space is stored through the entities persister,
				// while the theme's goes through the themes persister.
				UserDataPersister.EntitiesPersister.SetGlobalCreatedAt(messageBody.privateSpaceLocalUrn, messageBody.situation.globalDateTime, transaction);
				UserDataPersister.ContainersPersister.SetGlobalUrn(messageBody.publicSpaceLocalUrn, messageBody.publicSpaceUrn, transaction);
				UserDataPersister.EntitiesPersister.SetGlobalCreatedAt(messageBody.publicSpaceLocalUrn, messageBody.situation.globalDateTime, transaction);

				transaction.Execute();
			}
			catch (Exception e)
			{
				Logger.Log(LoggerMessageTypes.Error, "theme:created" + TargetOrSource.Server, null, null, e);
				throw new PersistenceException(messageBody.ToString());
			}

			// Status 0 is returned alongside the body once the transaction has executed. The body
			// copies the urn pairs and the server's time so the app can link its local records to
			// their global identities.
			var returnMessageBody = new CreateTheme_SYNRES_DA()
			{
				localUrn = messageBody.localUrn,
				urn = messageBody.urn,
				publicSpaceUrn = messageBody.publicSpaceUrn,
				publicSpaceLocalUrn = messageBody.publicSpaceLocalUrn,
				privateSpaceLocalUrn = messageBody.privateSpaceLocalUrn,
				privateSpaceUrn = messageBody.privateSpaceUrn,
				situation = new Situation_SYNRES_DA()
				{
					byUser = messageBody.situation.byUser,

					globalDateTime = messageBody.situation.globalDateTime
				}
			};

			return new Tuple<CreateTheme_SYNRES_DA, int>(returnMessageBody, 0);
		}
		/// <summary>
		/// Applies a theme created by another client. It builds local urns and stores the
		/// broadcast's global urns, and its timestamps carry only the global creation time.
		/// </summary>
		public Tuple<CreateTheme_BRCAST_DA, int> CreateFromServer(CreateTheme_BRCAST_SD messageBody, LocalUserStruct localActiveUser)
		{
			var themeLocalUrn = Guid.NewGuid();
			var privateSpaceLocalUrn = Guid.NewGuid();
			var publicSpaceLocalUrn = Guid.NewGuid();

			Icon icon = null;
			// A broadcast icon arrives as Base64, so no file check is made, unlike the application
			// path.
			if (!string.IsNullOrEmpty(messageBody.icon))
			{
				icon = new Icon(DaemonParameters.IconCacheFolder) { Base64 = messageBody.icon };
			}

			// Get lang preference from database
			object lang;
			localActiveUser.Parameters.TryGetValue("lang", out lang);
			LangEnum localActiveUserLang = lang == null ? LangEnum.Uninitialized : LangEnumValues.ToEnum(lang.ToString());

			// Shorten name if necessary
			if (!string.IsNullOrEmpty(messageBody.name)) messageBody.name = messageBody.name.Length > 64 ? messageBody.name.Substring(0, 64) : messageBody.name;

			CreateTheme_BRCAST_DA toReturnToApp;

			try
			{
				// The duplicate check happens before any transaction exists. If this global urn
				// already maps to a local theme, nothing is written and MessageAlreadyProcessed is
				// returned.
				var alreadyThemeLocalUrn = UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.urn, UserDataPersister.PersistenceBackend.MakeQueryExecutor(localActiveUser.Urn));
				if (alreadyThemeLocalUrn != Guid.Empty)
				{
					Logger.Log(LoggerMessageTypes.Info, null, null, null, new Exception("Already existing Theme"));
					return new Tuple<CreateTheme_BRCAST_DA, int>(null, StatusFactory.MessageAlreadyProcessed.Code);
				}
				var transaction = PersistenceBackend.MakeTransaction(localActiveUser.Urn);

				// The local creation time stays DateTime.MinValue and the global creation time
				// comes from the message, which marks the theme as created elsewhere.
				UserDataPersister.ThemesPersister.Create(themeLocalUrn, messageBody.urn, localActiveUser.Urn, Guid.Empty, DateTime.MinValue, messageBody.situation.globalDateTime, DateTime.MinValue, DateTime.MinValue, publicSpaceLocalUrn, privateSpaceLocalUrn, icon == null ? "" : icon.Sha1, icon == null ? "" : icon.Base64, messageBody.colour, messageBody.name, transaction);
				UserDataPersister.ContainersPersister.Create(publicSpaceLocalUrn, messageBody.publicSpace.urn, DateTime.MinValue, messageBody.situation.globalDateTime, DateTime.MinValue, DateTime.MinValue, new Dictionary<LangEnum, string>(), themeLocalUrn, PublishingStrategyEnum.Private, DateTime.MinValue, DateTime.MinValue, new Dictionary<string, object>(), ContainerLayoutTypeEnum.freespace, ThemeSpaceVisibilityEnum.Public, transaction, localActiveUserLang, localActiveUserLang);
    			// The private container is created only when the broadcast carries a private space
    			// with a non-empty urn. When it is absent, no private container is created,
    			// although the theme row above was created with privateSpaceLocalUrn.
    			if (messageBody.privateSpace != null && messageBody.privateSpace.urn != Guid.Empty) UserDataPersister.ContainersPersister.Create(privateSpaceLocalUrn, messageBody.privateSpace.urn, DateTime.MinValue, messageBody.situation.globalDateTime, DateTime.MinValue, DateTime.MinValue, new Dictionary<LangEnum, string>(), themeLocalUrn, PublishingStrategyEnum.Private, DateTime.MinValue, DateTime.MinValue, new Dictionary<string, object>(), ContainerLayoutTypeEnum.freespace, ThemeSpaceVisibilityEnum.Private, transaction, localActiveUserLang, localActiveUserLang);
				// The local active user is recorded as intendant, dated with the broadcast's
				// global time.
				UserDataPersister.IntendantsPersister.Create(themeLocalUrn, localActiveUser.Urn, messageBody.situation.globalDateTime, transaction);

				transaction.Execute();
			}
			catch (Exception e)
			{
				Logger.Log(LoggerMessageTypes.Error, null, null, null, e);
				throw new PersistenceException(messageBody.ToString());
			}
			// The public space is always included and is expected in the message. Its layout type
			// comes from the broadcast rather than being fixed to freespace.
			toReturnToApp = new CreateTheme_BRCAST_DA()
			{
				icon = icon == null ? "" : icon.GetIconPath(),
				colour = messageBody.colour,
				urn = messageBody.urn,
				localUrn = themeLocalUrn,
				name = messageBody.name,

				situation = new Situation_BRCAST_DA()
				{
					globalDateTime = messageBody.situation.globalDateTime,
					byUser = messageBody.situation.byUser,
				},
				publicSpace = new CreateTheme_BRCAST_DA.Container
				{
					localUrn = publicSpaceLocalUrn,
					urn = messageBody.publicSpace.urn,
					themeSpaceLayoutType = messageBody.publicSpace.themeSpaceLayoutType,
					creatorLangAtCreation = localActiveUserLang
				}
			};
			// This condition is the same one used at the container write, so the app is told about
			// a private space only when one was stored.
			if (messageBody.privateSpace != null && messageBody.privateSpace.urn != Guid.Empty)
			{
				toReturnToApp.privateSpace = new CreateTheme_BRCAST_DA.Container
				{
					localUrn = privateSpaceLocalUrn,
					urn = messageBody.privateSpace.urn,
					themeSpaceLayoutType = messageBody.privateSpace.themeSpaceLayoutType,
					creatorLangAtCreation = localActiveUserLang
				};
			}

			return new Tuple<CreateTheme_BRCAST_DA, int>(toReturnToApp, 0);
		}
		#endregion

		#region Update
		/// <summary>
		/// Persists a local edit to a theme's name, colour and icon. It then builds the app
		/// response, which uses the local urn, and the sync request, which uses the global urn when
		/// one is known.
		/// </summary>
		public Tuple<UpdateTheme_LOCRES_DA, UpdateTheme_SYNREQ_DS, bool, bool> UpdateFromApplication(UpdateTheme_LOCREQ_AD messageBody, LocalUserStruct localActiveUser)
		{
			Guid themeGlobalUrn;
			var localDateTime = LocalHub.GetCurrentDateTime();

			Icon icon = null;
			var byUser = localActiveUser.Urn;

			UpdateTheme_SYNREQ_DS notification;
			UpdateTheme_LOCRES_DA toReturnToApp;

			try
			{
				// Save new image to disk
				if (!string.IsNullOrEmpty(messageBody.icon) && File.Exists(messageBody.icon)) icon = Icon.FromFile(messageBody.icon, DaemonParameters.IconCacheFolder, true);

				// Shorten name if necessary
				if (!string.IsNullOrEmpty(messageBody.name)) messageBody.name = messageBody.name.Length > 64 ? messageBody.name.Substring(0, 64) : messageBody.name;

				// Ensure 24bit colours
				if (messageBody.colour > Math.Pow(2, 24) - 1) messageBody.colour = (uint)Math.Pow(2, 24) - 1;

				// By this point the colour has been clamped, not masked. For example, 0x1FFFFFF
				// (33554431) becomes 0xFFFFFF (16777215), and 0x1000000 also becomes 0xFFFFFF
				// rather than 0.
				var transaction = PersistenceBackend.MakeTransaction(byUser);

				// When no icon file was found, an empty Sha1 and Base64 are passed to the update.
				// The update time is this daemon's current local time.
				UserDataPersister.ThemesPersister.Update(messageBody.situation.inTheme, byUser, localDateTime, messageBody.name, messageBody.colour, icon == null ? "" : icon.Sha1, icon == null ? "" : icon.Base64, transaction);

				transaction.Execute();

				// The global urn is read after the update has executed. Guid.Empty here means the
				// server has never confirmed the theme's creation.
				themeGlobalUrn = UserDataPersister.ThemesPersister.GetGlobalUrn(messageBody.situation.inTheme,
						UserDataPersister.PersistenceBackend.MakeQueryExecutor(byUser));
			}
			catch (Exception e)
			{
				Logger.Log(LoggerMessageTypes.Error, null, null, null, e);
				throw new PersistenceException(messageBody.ToString());
			}
			// The sync request names the theme by its global urn. When that urn is missing, the
			// local urn takes its place, and the fourth flag returned below reports it.
			notification = new UpdateTheme_SYNREQ_DS()
			{
				colour = messageBody.colour,
				icon = icon == null ? "" : icon.Base64,
				name = messageBody.name,

				situation = new Situation_SYNREQ_DS()
				{
					byUser = byUser,
					inTheme = themeGlobalUrn == Guid.Empty ? messageBody.situation.inTheme : themeGlobalUrn,
					localDateTime = localDateTime
				}
			};

			toReturnToApp = new UpdateTheme_LOCRES_DA()
			{
				colour = messageBody.colour,
				icon = icon == null ? "" : icon.GetIconPath(),
				name = messageBody.name,

				situation = new Situation_LOCRES_DA()
				{
					byUser = byUser,
					inTheme = messageBody.situation.inTheme,
					localDateTime = localDateTime,
				}
			};

			// The fourth flag is true exactly when the sync request had to use the theme's local
			// urn.
			return new Tuple<UpdateTheme_LOCRES_DA, UpdateTheme_SYNREQ_DS, bool, bool>(toReturnToApp, notification, false, themeGlobalUrn == Guid.Empty);
		}
		/// <summary>
		/// Applies the server's acknowledgement of an update. It maps the global theme urn to the
		/// local one, stores the global update time, and rebuilds the icon from the returned Base64
		/// so the app receives a path.
		/// </summary>
		public Tuple<UpdateTheme_SYNRES_DA, int> UpdatedFromServer(UpdateTheme_SYNRES_SD messageBody, Guid activeUserUrn)
		{
			Guid themeLocalUrn; Icon icon = null;
			try
			{
				themeLocalUrn = UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.situation.inTheme, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
				var transaction = PersistenceBackend.MakeTransaction(activeUserUrn);
				UserDataPersister.ThemesPersister.SetGlobalUpdatedAt(themeLocalUrn, messageBody.situation.globalDateTime, transaction);
				transaction.Execute();

				// The icon is built only after the transaction has executed. A missing or empty
				// icon in the acknowledgement gives the app an empty icon path.
				if (!string.IsNullOrEmpty(messageBody.icon)) icon = new Icon(DaemonParameters.IconCacheFolder) { Base64 = messageBody.icon };
			}
			catch (Exception e)
			{
				Logger.Log(LoggerMessageTypes.Error, null, null, null, e);
				throw new PersistenceException(messageBody.ToString());
			}
			// The app is addressed with the local theme urn, even though the server's
			// acknowledgement used the global one.
			var returnMessageBody = new UpdateTheme_SYNRES_DA()
			{
				situation = new Situation_SYNRES_DA()
				{
					byUser = messageBody.situation.byUser,
					inTheme = themeLocalUrn,
					globalDateTime = messageBody.situation.globalDateTime

				},
				colour = messageBody.colour,
				name = messageBody.name,
				icon = icon == null ? "" : icon.GetIconPath()
			};

			return new Tuple<UpdateTheme_SYNRES_DA, int>(returnMessageBody, 0);
		}
		/// <summary>
		/// Applies another client's update only when the theme is known here and the broadcast is
		/// newer. A theme that has never been updated locally (LocalUpdatedAt is DateTime.MinValue)
		/// always accepts it; otherwise the broadcast's local time must be strictly later. With
		/// 10:00 stored, a 10:00 broadcast is outdated and a 10:01 broadcast is applied.
		/// </summary>
		public Tuple<UpdateTheme_BRCAST_DA, int> UpdateFromServer(UpdateTheme_BRCAST_SD messageBody, LocalUserStruct localActiveUser)
		{
			Icon icon = null;
			var byUser = localActiveUser.Urn;
			Guid themeLocalUrn;
			UpdateTheme_BRCAST_DA returnMessageBody;
			try
			{
				themeLocalUrn = UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.situation.inTheme, UserDataPersister.PersistenceBackend.MakeQueryExecutor(byUser));

				var fromDao = UserDataPersister.ThemesPersister.Get(themeLocalUrn, PersistenceBackend.MakeQueryExecutor(byUser));
				// A theme not known here goes to the else branch, which reports it unknown.
				if (themeLocalUrn != Guid.Empty && (fromDao.LocalUpdatedAt == DateTime.MinValue || DateTime.Compare(messageBody.situation.localDateTime, fromDao.LocalUpdatedAt) > 0))
				{
					if (!string.IsNullOrEmpty(messageBody.icon))
					{
						icon = new Icon(DaemonParameters.IconCacheFolder) { Base64 = messageBody.icon };
					}

					// The same 64-character name cut and 24-bit colour clamp as in
					// UpdateFromApplication are applied here.
					if (!string.IsNullOrEmpty(messageBody.name)) messageBody.name = messageBody.name.Length > 64 ? messageBody.name.Substring(0, 64) : messageBody.name;
					if (messageBody.colour > Math.Pow(2, 24) - 1) messageBody.colour = (uint)Math.Pow(2, 24) - 1;

					var transaction = PersistenceBackend.MakeTransaction(byUser);

					// The broadcast's own local time is stored as the update time, so later
					// broadcasts are compared against the sender's clock.
					UserDataPersister.ThemesPersister.Update(themeLocalUrn, byUser, messageBody.situation.localDateTime, messageBody.name, messageBody.colour, icon == null ? "" : icon.Sha1, icon == null ? "" : icon.Base64, transaction);

					transaction.Execute();
				}
				else
				{
					// No write happens on this branch. An unknown theme returns
					// SynchronizationThemeUnknown, and a known theme with a stale broadcast
					// returns SynchronizationMessageOutdated.
					return new Tuple<UpdateTheme_BRCAST_DA, int>(null, themeLocalUrn == Guid.Empty ? StatusFactory.SynchronizationThemeUnknown.Code : StatusFactory.SynchronizationMessageOutdated.Code);
				}
			}
			catch (Exception e)
			{
				Logger.Log(LoggerMessageTypes.Error, null, null, null, e);
				throw new PersistenceException(messageBody.ToString());
			}


			// The app is addressed with the local theme urn, and the update is attributed to the
			// broadcast's user.
			returnMessageBody = new UpdateTheme_BRCAST_DA()
			{
				colour = messageBody.colour,
				icon = icon == null ? "" : icon.GetIconPath(),
				name = messageBody.name,

				situation = new Situation_BRCAST_DA()
				{
					byUser = messageBody.situation.byUser,
					inTheme = themeLocalUrn,
					globalDateTime = messageBody.situation.globalDateTime
				}
			};

			return new Tuple<UpdateTheme_BRCAST_DA, int>(returnMessageBody, 0);
		}
		#endregion

		#region Delete
		/// <summary>
		/// Only queues deletions on the caller's transaction; the caller runs Execute. For each
		/// space, structure rows and layout data are queued before the container itself. The
		/// private space is skipped when its urn is Guid.Empty, but the public space is always
		/// processed.
		/// </summary>
		private void ThemeRelatedRemove(Guid theme, Guid privateSpace, Guid publicSpace, ITransaction transaction)
		{
			// Remove structure related to theme
			if (privateSpace != Guid.Empty)
			{
				UserDataPersister.StructurePersister.DeleteAllInSpace(privateSpace, transaction);
				UserDataPersister.StructurePersister.DeleteAllLayoutDataInSpace(privateSpace, transaction);
				UserDataPersister.ContainersPersister.Delete(privateSpace, transaction);
			}
			UserDataPersister.StructurePersister.DeleteAllInSpace(publicSpace, transaction);
			UserDataPersister.StructurePersister.DeleteAllLayoutDataInSpace(publicSpace, transaction);
			UserDataPersister.ContainersPersister.Delete(publicSpace, transaction);

			// Remove theme's space references
			UserDataPersister.ThemesPersister.RemoveSpaceReferences(theme, transaction);

			// Remove theme's rights
			UserDataPersister.ThemesRightsPersister.DeleteAllForTheme(theme, transaction);
			// Remove participants and intendants
			UserDataPersister.IntendantsPersister.DeleteAllForTheme(theme, transaction);
			UserDataPersister.ParticipantsPersister.DeleteAllForTheme(theme, transaction);
			// Finally remove theme
			UserDataPersister.ThemesPersister.Delete(theme, transaction);
		}

		/// <summary>
		/// Deletes a theme at the request of its intendant. Entities that the theme owned and that
		/// also appear elsewhere are given a new owner theme; the others are deleted. Everything is
		/// queued on one transaction, which executes at the end.
		/// </summary>
		public Tuple<DeleteTheme_LOCRES_DA, DeleteTheme_SYNREQ_DS, bool, bool> DeleteFromApplication(DeleteTheme_LOCREQ_AD messageBody, LocalUserStruct localActiveUser)
		{
			Guid theme2delete;
			var localDateTime = LocalHub.GetCurrentDateTime();
			var activeUserUrn = localActiveUser.Urn;

			// The first map pairs local entity urns with local owner urns for the app. The second
			// pairs global urns with global owner urns for the server, using local urns where no
			// global one exists.
			var localEntityNewOwnerDic = new Dictionary<Guid, Guid>();
			var globalEntityNewOwnerDic = new Dictionary<Guid, Guid>();

			var isEntityGlobalUrnMissing = false; var isThemeGlobalUrnMissing = false;

			try
			{
				// The theme's global urn is read before anything is deleted. Guid.Empty means the
				// theme was never synced.
				theme2delete = UserDataPersister.ThemesPersister.GetGlobalUrn(messageBody.situation.inTheme, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

				// Both the intendant check and the empty-theme check throw inside the try, so the
				// general catch turns them into a PersistenceException.
				if (messageBody.situation.inTheme != Guid.Empty)
				{
					if (UserDataPersister.IntendantsPersister.GetIntendant(messageBody.situation.inTheme, activeUserUrn, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn)).IntendantUrn != activeUserUrn) throw new InconsistentMessageException("Entity deleter (" + activeUserUrn + ") is not intendant of for Theme " + messageBody.situation.inTheme);
				}
				else
					throw new InconsistentMessageException("No Theme provided");

				// The private space urn and the local urns of entities with structures in it are
				// read up front. The loop below works only on this list.
				var privateSpace = UserDataPersister.ThemesPersister.GetSpaceLocalUrn(messageBody.situation.inTheme, ThemeSpaceVisibilityEnum.Private, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
				var entitiesInPrivateSpace = UserDataPersister.StructurePersister.GetAllEntityLocalUrn(privateSpace, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
				var publicSpace = UserDataPersister.ThemesPersister.GetSpaceLocalUrn(messageBody.situation.inTheme, ThemeSpaceVisibilityEnum.Public, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

				var transaction = UserDataPersister.PersistenceBackend.MakeTransaction(activeUserUrn);

				// Remove theme itself (and everything linked to it)
				ThemeRelatedRemove(messageBody.situation.inTheme, privateSpace, publicSpace, transaction);

				// Reassign entities
				entitiesInPrivateSpace.ForEach(localUrn =>
				{
					// Since there can be orphean entities to the theme, we check that the entity
					// is to be procesed by verifying its owner theme is the theme we are removing
					if (UserDataPersister.EntitiesPersister.Get(localUrn, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn)).Owner == messageBody.situation.inTheme)
					{
						var entityGlobalUrn = UserDataPersister.EntitiesPersister.GetGlobalUrn(localUrn, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

						// Gather structures of entity
						var structureList = UserDataPersister.StructurePersister.GetAll(localUrn, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

						// If entity is in public prop of application
						if (structureList.Count > 2 || structureList.Exists(s => s.HostContainer != privateSpace && s.HostContainer != publicSpace))
						{
							// Gather spaces other than the ones from the private space and the public space of the application
							structureList = structureList.Where(s => s.HostContainer != privateSpace && s.HostContainer != publicSpace).ToList();
							// Gather theme urns of those spaces
							var themeUrns = UserDataPersister.ThemesPersister.GetThemeUrnsFromSpaces(structureList.Select(s => s.HostContainer), UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

							// Decide for a new theme among those; the usage lookup gives null when the
							// entity has no associations.
							var usageByTheme = (UserDataPersister.AssociationsPersister.GetUsageByThemeWithSelbeto(localUrn,
								UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn)) ?? Enumerable.Empty<KeyValuePair<Guid, int>>())
								.Where(u => themeUrns.Contains(u.Key)).ToList();
							// The first entry of the filtered usage list becomes the new owner.
							// That theme then also takes over the associations made with the
							// entity.
							if (usageByTheme.Count > 0)
							{
								var mostUsedThemeUrn = usageByTheme.First().Key;

								UserDataPersister.EntitiesPersister.SetOwner(localUrn, mostUsedThemeUrn, transaction);
								UserDataPersister.AssociationsPersister.ChangeAllAssociationsInThemeMadeWithSelbeto(localUrn, mostUsedThemeUrn, transaction);
								localEntityNewOwnerDic.Add(localUrn, mostUsedThemeUrn);

								var entityNewOwnerTheme = UserDataPersister.ThemesPersister.GetGlobalUrn(mostUsedThemeUrn, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
								// If the new owner theme or the entity has no global urn, its
								// local urn is written into the server map. The matching flag is
								// also set, and it is returned to the caller.
								if (entityNewOwnerTheme == Guid.Empty) { isThemeGlobalUrnMissing = true; entityNewOwnerTheme = mostUsedThemeUrn; }
								if (entityGlobalUrn == Guid.Empty) { isEntityGlobalUrnMissing = true; entityGlobalUrn = localUrn; }
								globalEntityNewOwnerDic.Add(entityGlobalUrn, entityNewOwnerTheme);
							}
							else
							{
								// When no association usage points at a candidate theme, the
								// candidate rights decide the new owner.
								var rights = UserDataPersister.ThemesRightsPersister.GetAllFromThemeList(themeUrns, localUrn, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
								if (rights.Count == 0) // Seems to be impossible with respect to Law 2, but still
								{
									UserDataPersister.SelbetosPersister.Delete(localUrn, transaction);
									UserDataPersister.AssociationsPersister.DeleteAll(localUrn, transaction);
								}
								else
								{
									// The owner is the right with the highest Rights value, then
									// the newest local creation time, then the newest global
									// creation time. With two equal rights, the one created later
									// wins.
									var newOwnerThemeUrn = rights.OrderByDescending(r => r.Rights).ThenByDescending(r => r.LocalCreatedAt).ThenByDescending(r => r.GlobalCreatedAt).First().ThemeUrn;

									UserDataPersister.EntitiesPersister.SetOwner(localUrn, newOwnerThemeUrn, transaction);
									UserDataPersister.AssociationsPersister.ChangeAllAssociationsInThemeMadeWithSelbeto(localUrn, newOwnerThemeUrn, transaction);
									localEntityNewOwnerDic.Add(localUrn, newOwnerThemeUrn);

									var entityNewOwnerTheme = UserDataPersister.ThemesPersister.GetGlobalUrn(newOwnerThemeUrn, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
									if (entityNewOwnerTheme == Guid.Empty) { isThemeGlobalUrnMissing = true; entityNewOwnerTheme = newOwnerThemeUrn; }
									if (entityGlobalUrn == Guid.Empty) { isEntityGlobalUrnMissing = true; entityGlobalUrn = localUrn; }
									globalEntityNewOwnerDic.Add(entityGlobalUrn, entityNewOwnerTheme);
								}
							}
						}
						else
						{
							// The entity is not present outside this theme, so its Selbeto and all
							// its associations are deleted.
							UserDataPersister.SelbetosPersister.Delete(localUrn, transaction);
							UserDataPersister.AssociationsPersister.DeleteAll(localUrn, transaction);
						}
					}
				});

				// Nothing queued above is applied before this call. An exception at any earlier
				// point leaves the stored data unchanged.
				transaction.Execute();

				Logger.Log(LoggerMessageTypes.Debug, "Theme's spaces, structures, layout data, selbetos and associations have been removed");
			}
			catch (Exception e)
			{
				Logger.Log(LoggerMessageTypes.Error, null, null, null, e);
				throw new PersistenceException(messageBody.ToString());
			}

			var returnMessageBodyToApp = new DeleteTheme_LOCRES_DA()
			{
				situation = new Situation_LOCRES_DA()
				{
					byUser = activeUserUrn,
					inTheme = messageBody.situation.inTheme,
					localDateTime = localDateTime
				},
				entitiesNewOwners = localEntityNewOwnerDic
			};

			var notification = new DeleteTheme_SYNREQ_DS()
			{
				situation = new Situation_SYNREQ_DS()
				{
					byUser = activeUserUrn,
					inTheme = theme2delete == Guid.Empty ? messageBody.situation.inTheme : theme2delete,
					localDateTime = localDateTime
				},
				entitiesNewOwners = globalEntityNewOwnerDic,
				themeLocalUrn = messageBody.situation.inTheme
			};

			// The third flag reports an entity urn sent in local form. The fourth reports that the
			// theme itself, or any new owner theme, lacks a global urn.
			return Tuple.Create(returnMessageBodyToApp, notification, isEntityGlobalUrnMissing, theme2delete == Guid.Empty | isThemeGlobalUrnMissing);
		}
		/// <summary>
		/// Applies the server's acknowledgement of a theme deletion by removing the entry
		/// GluPersister keeps for the theme's global urn. An InconsistentMessageException yields
		/// the malformed-message status instead of an exception.
		/// </summary>
		public Tuple<DeleteTheme_SYNRES_DA, int> DeletedFromServer(DeleteTheme_SYNRES_SD messageBody, Guid activeUserUrn)
		{
			try
			{
				var transaction = PersistenceBackend.MakeTransaction(activeUserUrn);

				UserDataPersister.GluPersister.DeleteByGlobal(messageBody.situation.inTheme, transaction);
				
				transaction.Execute();
			}
			catch (InconsistentMessageException e)
			{
				Logger.Log(LoggerMessageTypes.Error, null, null, null, e);
				return new Tuple<DeleteTheme_SYNRES_DA, int>(null, StatusFactory.SynchronizationMalformedMessage.Code);
			}
			catch (Exception e)
			{
				Logger.Log(LoggerMessageTypes.Error, null, null, null, e);
				throw new PersistenceException(messageBody.ToString());
			}

			// The app is given back the themeLocalUrn that DeleteFromApplication placed in its
			// sync request, because the local theme row is already gone.
			var returnMessageBody = new DeleteTheme_SYNRES_DA()
			{
				situation = new Situation_SYNRES_DA()
				{
					byUser = activeUserUrn,
					globalDateTime = messageBody.situation.globalDateTime,
					inTheme = messageBody.themeLocalUrn,
				},
			};

			return new Tuple<DeleteTheme_SYNRES_DA, int>(returnMessageBody, 0);
		}
		/// <summary>
		/// Applies another client's deletion of a theme. Unlike the application path, entity owners
		/// come from the broadcast's map rather than being chosen here. Inconsistencies return
		/// SynchronizationMalformedMessage instead of throwing.
		/// </summary>
		public Tuple<DeleteTheme_BRCAST_DA, int> DeleteFromServer(DeleteTheme_BRCAST_SD messageBody, LocalUserStruct localActiveUser)
		{
			var activeUserUrn = localActiveUser.Urn;
			var localEntityNewOwnerDic = new Dictionary<Guid, Guid>();

			Guid theme2delete;
			Guid themePrivateSpace;
			List<Guid> entitiesInPrivateSpace;
			Guid themePublicSpace;

			try
			{
				// Process situational theme
				if (messageBody.situation.inTheme != Guid.Empty)
				{
					theme2delete = UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.situation.inTheme,
						UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

					// A global urn with no local theme may mean the deletion was already applied.
					// It is logged as a warning and reported as malformed, with nothing written.
					if (theme2delete == Guid.Empty)
					{
						Logger.Log(LoggerMessageTypes.Warning,
							"No Theme localUrn for urn " + messageBody.situation.inTheme + " : already processed or malformed ?");
						return new Tuple<DeleteTheme_BRCAST_DA, int>(null, StatusFactory.SynchronizationMalformedMessage.Code);
					}

					// The sender must be an intendant of the theme. A missing intendant and a
					// different intendant both end in the malformed-message status through the
					// InconsistentMessageException catch.
					var referenceIntendant = UserDataPersister.IntendantsPersister.GetIntendant(theme2delete, messageBody.situation.byUser,
						UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

					if (referenceIntendant.IntendantUrn == Guid.Empty)
						throw new InconsistentMessageException("Theme " + theme2delete + " has no intendant");

					if (referenceIntendant.IntendantUrn != messageBody.situation.byUser)
						throw new InconsistentMessageException("Entity deleter (" + messageBody.situation.byUser + ") is not intendant of for Theme " + theme2delete);
				}
				else
					throw new InconsistentMessageException("No Theme provided");

				// Retrieve structures and layout data from DB before deleting
				themePrivateSpace = UserDataPersister.ThemesPersister.GetSpaceLocalUrn(theme2delete, ThemeSpaceVisibilityEnum.Private,
				UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
				// The private-space entity list is read before removal begins. Entities not
				// reassigned by the broadcast are deleted from this list later.
				entitiesInPrivateSpace = UserDataPersister.StructurePersister.GetAllEntityLocalUrn(themePrivateSpace, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
				themePublicSpace = UserDataPersister.ThemesPersister.GetSpaceLocalUrn(theme2delete, ThemeSpaceVisibilityEnum.Public,
				UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

				var transaction = UserDataPersister.PersistenceBackend.MakeTransaction(activeUserUrn);
				// Remove theme itself (and everything linked to it)
				ThemeRelatedRemove(theme2delete, themePrivateSpace, themePublicSpace, transaction);

				// Process message's entities new owners
				foreach (var localImport in messageBody.entitiesNewOwners)
				{
					// The broadcast names entities and owners by global urn, so each is converted
					// to its local urn before use.
					var localEntityUrn = UserDataPersister.EntitiesPersister.GetLocalUrn(localImport.Key,
						UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
					var localNewOwnerUrn = UserDataPersister.ThemesPersister.GetLocalUrn(localImport.Value,
						UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

					// Two entries that resolve to the same local entity urn make Add throw. That
					// ends in a PersistenceException, and nothing is executed.
					localEntityNewOwnerDic.Add(localEntityUrn, localNewOwnerUrn);

					UserDataPersister.EntitiesPersister.SetOwner(localEntityUrn, localNewOwnerUrn, transaction);
					// The new owner theme's rights entry for the entity is removed as part of the
					// ownership change.
					UserDataPersister.ThemesRightsPersister.Delete(localNewOwnerUrn, localEntityUrn, transaction);
					UserDataPersister.AssociationsPersister.ChangeAllAssociationsInThemeMadeWithSelbeto(localEntityUrn, localNewOwnerUrn, transaction);
				}

				// For all other entities, remove them since they were left orphean
				entitiesInPrivateSpace.RemoveAll(e => localEntityNewOwnerDic.ContainsKey(e));
				// Only private-space entities missing from the broadcast's owner map reach this
				// loop. Each loses its Selbeto, its GluPersister entry and its associations.
				foreach (var entityToRemove in entitiesInPrivateSpace)
				{
					UserDataPersister.SelbetosPersister.Delete(entityToRemove, transaction);
					UserDataPersister.GluPersister.DeleteByLocal(entityToRemove, transaction);
					UserDataPersister.AssociationsPersister.DeleteAll(entityToRemove, transaction);
				}

				// Final destructions : theme itself
				UserDataPersister.ThemesPersister.Delete(theme2delete, transaction);
				// The entry GluPersister holds for the theme's local urn is removed with the
				// theme.
				UserDataPersister.GluPersister.DeleteByLocal(theme2delete, transaction);

				transaction.Execute();

				Logger.Log(LoggerMessageTypes.Debug, "Everything in Theme " + theme2delete + " has been removed");
            }
            catch (InconsistentMessageException e)
            {
                Logger.Log(LoggerMessageTypes.Error, null, null, null, e);
                return new Tuple<DeleteTheme_BRCAST_DA, int>(null, StatusFactory.SynchronizationMalformedMessage.Code);
            }
            catch (Exception e) {
                Logger.Log(LoggerMessageTypes.Error, null, null, null, e);
                throw new PersistenceException(messageBody.ToString());
            }

            // The app is addressed with local urns for both the theme and the entity owners. The
            // deletion is attributed to the local active user.
            var returnMessageBody = new DeleteTheme_BRCAST_DA()
            {
                situation = new Situation_BRCAST_DA()
                {
                    byUser = activeUserUrn,
                    inTheme = theme2delete,
                    globalDateTime = messageBody.situation.globalDateTime
                },
                entitiesNewOwners = localEntityNewOwnerDic
            };

            return new Tuple<DeleteTheme_BRCAST_DA, int>(returnMessageBody, 0);
        }
		#endregion

		#region Invite
		/// <summary>
		/// Records the invitee as intendant when the invitation type is Intendant, and as
		/// participant for any other type. Create receives the query executor rather than a
		/// transaction, and no Execute call follows.
		/// </summary>
		public Tuple<Invite_LOCRES_DA, Invite_SYNREQ_DS, bool, bool> InviteFromApplication(Invite_LOCREQ_AD messageBody, LocalUserStruct localActiveUser)
		{
			var localDateTime = LocalHub.GetCurrentDateTime();

			Guid themeUrn;
			try
			{
				var pe = UserDataPersister.PersistenceBackend.MakeQueryExecutor(localActiveUser.Urn);
				if (messageBody.invitationType == InviteTypeEnum.Intendant)
				{
					UserDataPersister.IntendantsPersister.Create(messageBody.situation.inTheme, messageBody.invitee, localDateTime, pe);
				}
				else
				{
					UserDataPersister.ParticipantsPersister.Create(messageBody.situation.inTheme, messageBody.invitee, localDateTime, pe);
				}

				// The global theme urn is read after the invitee is recorded. Guid.Empty here sets
				// the fourth flag, and the sync request then carries Guid.Empty as its theme.
				themeUrn = UserDataPersister.ThemesPersister.GetGlobalUrn(messageBody.situation.inTheme, pe);
			}
			catch (Exception e)
			{
				Logger.Log(LoggerMessageTypes.Error, null, null, null, e);
				throw new PersistenceException(messageBody.ToString());
			}

			var returnAppMessage = new Invite_LOCRES_DA()
			{
				invitationType = messageBody.invitationType,
				invitee = messageBody.invitee,
				situation = new Situation_LOCRES_DA()
				{
					byUser = localActiveUser.Urn,
					inTheme = messageBody.situation.inTheme,
					localDateTime = localDateTime,
				}
			};

			var returnSyncMessage = new Invite_SYNREQ_DS()
			{
				invitationType = messageBody.invitationType,
				invitee = messageBody.invitee,
				situation = new Situation_SYNREQ_DS()
				{
					byUser = localActiveUser.Urn,
					inTheme = themeUrn,
					localDateTime = localDateTime,
				}
			};

			return Tuple.Create(returnAppMessage, returnSyncMessage, false, themeUrn == Guid.Empty);
		}
		// Neither hub dispatches invitations yet, so like InvitedFromServer this has nothing to apply.
		public Tuple<Invite_BRCAST_DA, int> InviteFromServer(Invite_BRCAST_SD messageBody, LocalUserStruct localActiveUser)
		{
			return null;
		}
		public Tuple<Invite_SYNRES_DA, int> InvitedFromServer(Invite_SYNRES_SD messageBody, Guid activeUserUrn)
		{
			// Like InviteFromServer, this returns null rather than a tuple with a status code, so
			// callers must check for null before reading the tuple's items.
			return null;
		}
		#endregion

		/// <summary>
		/// An empty local urn returns Guid.Empty without running a query.
		/// </summary>
		public Guid GetGlobalUrn(Guid localUrn, Guid activeUserUrn)
		{
			if(localUrn == Guid.Empty) return Guid.Empty;

			return UserDataPersister.ThemesPersister.GetGlobalUrn(localUrn, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
		}

		/// <summary>
		/// Input order is kept, and each local urn is paired with its global urn or Guid.Empty. One
		/// query runs per non-empty element, and an empty list yields an empty result.
		/// </summary>
		public List<Tuple<Guid, Guid>> GetLocalAndGlobalUrnList(List<Guid> localUrnList, Guid activeUserUrn)
		{
			return localUrnList.Select(localUrn => Tuple.Create(localUrn, GetGlobalUrn(localUrn, activeUserUrn))).ToList();
		}
	}
}
