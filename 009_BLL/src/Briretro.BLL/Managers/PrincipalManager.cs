/*
 * Keeps the Principal table in step with directory users and groups and with locally defined
 * principals, and answers lookups against it. Reads go through _cacheManager.ExecuteCached under
 * string keys built from a "Principal" prefix, and the query lambda runs on a cache miss. User and
 * group rows are created on first lookup with raw SQL over the connection of a short-lived
 * MeldeviaContainer. A newly created row triggers a PrincipalSyncronizer call. Writes evict the
 * keys they know about, and ForgetUser clears every "Principal" entry after anonymizing a user.
 * Searches combine live directory results with local rows that have no PrincipalID yet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using Briretro.BLL.Enums;
using Briretro.BLL.Factories;
using Briretro.BLL.Objects;
using Briretro.BLL.Utilities;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using Briretro.ExternalLib.Graph.Interfaces;

namespace Briretro.BLL.Managers
{
    public class PrincipalManager : IPrincipalManager
    {
        /// <summary>
        /// Marker that ForgetUser writes into LoginName, DisplayName and Email. The member, id and
        /// author queries drop rows whose LoginName equals it case-insensitively, so anonymized
        /// principals do not appear in their results.
        /// </summary>
        private const string csRemoved = "(removed)";
        private const string UserPrincipalSql = @"
            DECLARE @changes TABLE(PrincipalId INT, [Type] INT, DisplayName NVARCHAR(MAX), LoginName NVARCHAR(MAX), Email NVARCHAR(MAX), LanguageTag NVARCHAR(12), [Status] NVARCHAR(MAX));  

            MERGE Principal WITH (HOLDLOCK) T
            USING (SELECT @LoginName AS [LoginName], @DisplayName AS [DisplayName], @Type AS [Type], @Email AS [Email], @LanguageTag AS [LanguageTag], @ADId AS [ADId]) S
            ON (T.LoginName = S.LoginName)
            WHEN NOT MATCHED BY TARGET THEN
	            INSERT (LoginName, DisplayName, [Type], Email, LanguageTag, ADId)
	            VALUES (S.[LoginName], S.[DisplayName], S.[Type], S.[Email], S.[LanguageTag], S.[ADId])
            OUTPUT INSERTED.PrincipalId, INSERTED.[Type], INSERTED.DisplayName, INSERTED.LoginName, INSERTED.Email, INSERTED.LanguageTag, 'New' AS [Status] INTO @changes;
            SELECT * 
            FROM @changes
            UNION 
            SELECT TOP 1 PrincipalId, [Type], DisplayName, LoginName, Email, LanguageTag, 'Existing' AS [Status] 
            FROM dbo.Principal 
            WHERE LoginName=@LoginName AND LoginName NOT IN 
            (
	            SELECT LoginName 
	            FROM @changes
            )
            ";
        private readonly IADManager _adManager;
        /// <summary>
        /// Cache key formats used below: "Principal.{login}", "Principal.{id}",
        /// "Principal.{groupId}", "Principal.User.{login}", "Principal.Group.{groupId}",
        /// "Principal.{Type}.{DisplayName}", "Principal.Groups.{id}", "Principal.GroupIds.{login}"
        /// and "Principals.{ids}".
        /// </summary>
        private readonly ICacheManager _cacheManager;
        private readonly IUserInfo _userInfo;
        private readonly ILogger _logger;
        /// <summary>
        /// Called after getGroupPrincipal inserts a group row, after getUserPrincipal inserts a
        /// user row, and directly by SingleAdGroupSync.
        /// </summary>
        private readonly PrincipalSyncronizer _principalSyncronizer;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly IFeatureToggleManager _featureToggleManager;

        public PrincipalManager(IADManager adManager, IUserInfo userInfo, ICacheManager cacheManager, ILogger logger, IAppSettingsManager appSettingsManager, IFeatureToggleManager featureToggleManager, PrincipalSyncronizer principalSyncronizer, IUnitOfWork unitOfWork)
        {
            _adManager = adManager;
            _userInfo = userInfo;
            _cacheManager = cacheManager;
            _logger = logger;
            _appSettingsManager = appSettingsManager;
            _featureToggleManager = featureToggleManager;
            _principalSyncronizer = principalSyncronizer;
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Fixed id value exposed to callers; nothing in this class reads it.
        /// </summary>
        public int DefaultPrincipalId => 1;
        /// <summary>
        /// Shared by EnsurePrincipal(string) and SavePrincipal, so a save evicts the same entry
        /// that the lookup fills.
        /// </summary>
        private string GetCacheKey(string loginName) => $"Principal.{loginName}";

        /// <summary>
        /// The same name that getUserPrincipal handles without a directory call, compared there
        /// ignoring case.
        /// </summary>
        public string DefaultPrincipalLoginName => "Everybody";

        /// <summary>
        /// Resolves the signed-in user's login through EnsurePrincipal, which may create the row.
        /// TokenExpiredException reaches the caller. Any other failure is logged and null is
        /// returned.
        /// </summary>
        public PrincipalDto GetCurrentPrincipal()
        {
            PrincipalDto principal = null;

            try
            {
                principal = EnsurePrincipal(_userInfo.LoginName);
            }
            catch (TokenExpiredException)
            {
                throw;
            }
            catch (Exception ex)
            {
                principal = null;
                _logger.Error("Error getting current principal", ex, null);
            }
            return principal;
        }

        /// <summary>
        /// Returns the members of the Group principal whose GroupId matches, leaving out anonymized
        /// members, and caches the list under "Principal.{groupId}". Any failure, including a
        /// missing group, is logged and yields an empty list.
        /// </summary>
        public IEnumerable<PrincipalDto> GetGroupPrincipals(Guid groupId)
        {
            IEnumerable<PrincipalDto> groupPrincipals = new List<PrincipalDto>();
            try
            {
                const string cachePrefix = "Principal";
                var cacheKey = $"{cachePrefix}.{groupId}";
                Func<List<PrincipalDto>> function = () =>
                {
                    using (var dbContext = new MeldeviaContainer())
                    {
                        // First throws when no Group row has this GroupId, which sends control to
                        // the catch. ToList runs inside the using block, so the members are
                        // materialized before the context is disposed.
                        return (dbContext.Principal.First(p => p.Type == PrincipalType.Group && p.GroupId == groupId)
                            .Members.Where(p => (p.LoginName.ToLower() != csRemoved.ToLower()))
                            .Select(p => new PrincipalDto
                            {
                                PrincipalID = p.PrincipalID,
                                DisplayName = p.DisplayName,
                                LoginName = p.LoginName,
                                Email = p.Email,
                                LanguageTag = p.LanguageTag,
                                GroupId = p.GroupId,
                                Type = p.Type
                            })).ToList();
                    }
                };

                groupPrincipals = _cacheManager.ExecuteCached(function, CacheDuration.Long, CacheDuration.Medium,
                    cacheKey);
            }
            catch (Exception ex)
            {
                // The list returned on this path is the empty one assigned at the top of the
                // method.
                _logger.Error("Error getting group principals: " + groupId, ex, null);
            }

            return groupPrincipals;
        }

        /// <summary>
        /// Looks up or creates the User principal for a login name through getUserPrincipal and
        /// caches it under "Principal.{login}". TokenExpiredException is rethrown. Other errors,
        /// such as the "User not found in AD" exception for an unknown login with no row, are
        /// logged and null is returned.
        /// </summary>
        public PrincipalDto EnsurePrincipal(string loginName)
        {
            PrincipalDto principal = null;

            try
            {
                Func<PrincipalDto> function = () =>
                {
                    using (var dbContext = new MeldeviaContainer())
                    {
                        return getUserPrincipal(dbContext, loginName);
                    }
                };

                principal = _cacheManager.ExecuteCached(function, CacheDuration.Long, CacheDuration.Medium,
                    GetCacheKey(loginName));
            }
            catch (TokenExpiredException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Error ensuring principal: " + loginName, ex, null);
            }

            return principal;
        }

        /// <summary>
        /// Resolves each DTO on its own. A failing item is logged and skipped, so the result can be
        /// shorter than the input while keeping the input order. A null item throws inside the try,
        /// and the log line then shows an empty name because of the ?. operator.
        /// </summary>
        public IEnumerable<PrincipalDto> EnsurePrincipals(IEnumerable<PrincipalDto> principals)
        {
            var results = new List<PrincipalDto>();

            foreach (var principal in principals)
            {
                try
                {
                    results.Add(EnsurePrincipal(principal));
                }
                catch (Exception exception)
                {
                    _logger.Error("Error ensuring principal : " + principal?.LoginName + " : " + exception.Message, null);
                }
            }
            return results;
        }

        /// <summary>
        /// Fills in PrincipalID on the given DTO according to its type and returns that same
        /// object. Users and groups may get a new row created. Other types only pick up an existing
        /// id matched on GroupId and DisplayName.
        /// </summary>
        public PrincipalDto EnsurePrincipal(PrincipalDto principal)
        {
            // A DTO that carries only an id, with no login and no GroupId, is loaded as stored.
            // For example, {PrincipalID = 1} returns GetPrincipalById(1).
            if (string.IsNullOrEmpty(principal.LoginName) && (!principal.GroupId.HasValue) && principal.PrincipalID > 0)
            {
                //Client store the PrincipalId for EveryOne
                return GetPrincipalById(principal.PrincipalID);
            }

            // Patch for Client, sometime Client don't send PrincipalType.
            if (principal.Type == 0)
            {
                // A Type of 0 is inferred: a login name makes it User, otherwise a GroupId makes
                // it Group. With neither, it stays 0 and takes the default branch below.
                if (!string.IsNullOrEmpty(principal.LoginName))
                {
                    principal.Type = PrincipalType.User;
                }
                else if (principal.GroupId.HasValue)
                {
                    principal.Type = PrincipalType.Group;
                }
            }

            {
                var cacheKey = string.Empty;
                // Example keys: a User with login "user1" gives "Principal.User.user1", and a
                // Group gives "Principal.Group.{guid}". Any other type gives
                // "Principal.{TypeName}.{DisplayName}", so same-named principals of one type share
                // an entry.
                switch (principal.Type)
                {
                    case PrincipalType.User:
                        cacheKey = "Principal.User." + principal.LoginName;
                        break;
                    case PrincipalType.Group:
                        cacheKey = $"Principal.Group.{principal.GroupId}";
                        break;
                    default:
                        cacheKey = "Principal." + principal.Type + "." + principal.DisplayName;
                        break;
                }
                // Runs only on a cache miss. It writes PrincipalID into the caller's DTO and
                // returns that DTO, so the other fields are whatever the caller sent.
                Func<PrincipalDto> function = () =>
                {
                    using (var dbContext = new MeldeviaContainer())
                    {
                        if (principal.Type == PrincipalType.User)
                        {
                            // May insert the user row, and throws when the login is neither stored
                            // nor known to the directory.
                            var princ = getUserPrincipal(dbContext, principal.LoginName);
                            principal.PrincipalID = princ.PrincipalID;
                        }
                        else if (principal.Type == PrincipalType.Group)
                        {
                            // A Group DTO must carry a GroupId, because .Value throws on null. The
                            // group row is created if it is missing.
                            var grpPrinc = getGroupPrincipal(dbContext, principal.GroupId.Value, principal.DisplayName);
                            principal.PrincipalID = grpPrinc.PrincipalID;
                        }
                        else
                        {
                            // This branch also requires GroupId. DisplayName is compared
                            // case-insensitively. When nothing matches, PrincipalID keeps the
                            // incoming value and no row is created.
                            var existingAudience =
                                dbContext.Principal.FirstOrDefault(
                                    p =>
                                        p.GroupId == principal.GroupId.Value &&
                                        p.DisplayName.ToLower() == principal.DisplayName.ToLower());
                            if (existingAudience != null && existingAudience.PrincipalID > 0)
                            {
                                principal.PrincipalID = existingAudience.PrincipalID;
                            }
                        }
                    }

                    return principal;
                };
                return _cacheManager.ExecuteCached(function, CacheDuration.Long, CacheDuration.Medium,
                    cacheKey);
            }
        }

        /// <summary>
        /// Loads one principal by id and caches it under "Principal.{id}", the key SavePrincipal
        /// evicts. It returns null when the id is missing or the row is anonymized.
        /// </summary>
        public PrincipalDto GetPrincipalById(int id)
        {
            var cacheKey = $"Principal.{id}";

            Func<PrincipalDto> function = () =>
            {
                PrincipalDto principal = null;
                using (var dbContext = new MeldeviaContainer())
                {
                    var p = dbContext.Principal.FirstOrDefault(p2 => p2.PrincipalID == id && (p2.LoginName.ToLower() != csRemoved.ToLower()));
                    if (p != null)
                    {
                        principal = new PrincipalDto()
                        {
                            DisplayName = p.DisplayName,
                            LoginName = p.LoginName,
                            PrincipalID = p.PrincipalID,
                            GroupId = p.GroupId,
                            Email = p.Email,
                            LanguageTag = p.LanguageTag,
                            Type = p.Type
                        };
                    }
                }
                return principal;
            };

            return _cacheManager.ExecuteCached(function, CacheDuration.Long, CacheDuration.Medium, cacheKey);
        }

        private bool isExternalUser(PrincipalDto principal)
        {
           // The external/internal decision comes from Utilities.IsExternal, given the login name
           // plus settings and feature toggles.
           return Utilities.Utilities.IsExternal(principal.LoginName, _appSettingsManager, _featureToggleManager); 
        }

        /// <summary>
        /// Union drops duplicates according to PrincipalDto equality. The filtering in SearchUsers
        /// is deferred, so it runs each time the result is enumerated.
        /// </summary>
        public IEnumerable<PrincipalDto> SearchPrincipals(string searchTerm, bool includeMeldeviaGroups = false, bool includeExternals = true, bool includeInternals = true)
        {
            return SearchUsers(searchTerm, includeExternals, includeInternals).Union(SearchGroups(searchTerm, includeMeldeviaGroups));
        }

        public IEnumerable<PrincipalDto> SearchUsers(string searchTerm, bool includeExternals = true, bool includeInternals = true)
        {
            // Directory users are mapped with PrincipalID left at 0, because no Principal row is
            // read or created here.
            var users = _adManager.SearchUsers(searchTerm).Select(u => new PrincipalDto
            {
                LoginName = u.PrincipalName,
                DisplayName = u.DisplayName,
                Email = u.Email,
                Type = PrincipalType.User
            }).Where(u =>
                {
                    // Flag outcomes: both true keeps every user; includeExternals false keeps only
                    // internal users; includeInternals false keeps only external users; both false
                    // keeps none.
                    if(!includeExternals && this.isExternalUser(u))
                    {
                        return false;
                    }
                    if (!includeInternals && !this.isExternalUser(u))
                    {
                        return false;
                    }
                    return  true;
                });
            return users;
        }

        public IEnumerable<PrincipalDto> SearchGroups(string searchTerm, bool includeMeldeviaGroups = false)
        {
            // Directory groups become DTOs with the directory Id as GroupId, PrincipalID 0 and
            // empty strings, the shape EnsurePrincipal(PrincipalDto) then turns into a stored
            // Group row.
            var groups = _adManager.SearchGroups(searchTerm).Select(g => new PrincipalDto
            {
                GroupId = g.Id,
                Id = default(Guid?),
                PrincipalID = 0,
                DisplayName = g.DisplayName,
                Email = String.Empty,
                LanguageTag = String.Empty,
                LoginName = String.Empty,
                Type = PrincipalType.Group
            });

            if (includeMeldeviaGroups)
            {
                // Adds local rows whose numeric Type is greater than Group's. The term matches as
                // a prefix through LIKE, so "Sales" matches "Sales team". The term is bound as a
                // parameter, and only the enum value is interpolated.
                var meldeviaGroups = _unitOfWork.GetRepository<Principal>().SqlQuery($"SELECT * FROM Principal WHERE Type > {(int)PrincipalType.Group} AND DisplayName LIKE @SearchTerm",
                        new object[] { new SqlParameter("SearchTerm", searchTerm + "%") })
                    .Select(g => new PrincipalDto
                    {
                        GroupId = g.GroupId,
                        Id = null,
                        PrincipalID = g.PrincipalID,
                        DisplayName = g.DisplayName,
                        Email = g.Email,
                        LanguageTag = g.LanguageTag,
                        LoginName = g.LoginName,
                        Type = g.Type
                    });
                return groups.Union(meldeviaGroups);
            }

            return groups;
        }

        /// <summary>
        /// Lists every non-anonymized User principal, or only the one whose login equals loginName
        /// when a name is given. The empty default means no filter. The result is not cached and is
        /// materialized before the context closes.
        /// </summary>
        public IEnumerable<PrincipalDto> GetAuthors(string loginName = "")
        {
            using (var dbContext = new MeldeviaContainer())
            {
                List<PrincipalDto> authorsList = new List<PrincipalDto>();
                var Principals = dbContext.Principal.Where(p => p.Type == PrincipalType.User && p.LoginName.ToLower() != csRemoved.ToLower());
                if (!string.IsNullOrEmpty(loginName))
                {
                    Principals = Principals.Where(x => x.LoginName == loginName);
                }
                Principals.ToList().ForEach(a =>
                {
                    authorsList.Add(new PrincipalDto()
                    {
                        LoginName = a.LoginName,
                        PrincipalID = a.PrincipalID,
                        DisplayName = a.DisplayName,
                        Email = a.Email,
                        LanguageTag = a.LanguageTag,
                        Type = a.Type
                    });
                });

                return authorsList;
            }
        }

        /// <summary>
        /// The cache key joins the ids in the order given, so [3, 7] gives "Principals.3.7" and [7,
        /// 3] is cached separately. An empty list gives "Principals.". Missing and anonymized ids
        /// are left out, and Contains becomes an SQL IN list.
        /// </summary>
        public IEnumerable<PrincipalDto> GetPrincipalByIds(IEnumerable<int> principalIds)
        {
            var cacheKey = "Principals." + string.Join(".", principalIds);
            Func<IEnumerable<PrincipalDto>> function = () =>
            {
                using (var dbContext = new MeldeviaContainer())
                {
                    var principals = dbContext.Principal.Where(p => (principalIds.Contains(p.PrincipalID)) && p.LoginName.ToLower() != csRemoved.ToLower());
                    return (from principal in principals
                        select new PrincipalDto
                        {
                            DisplayName = principal.DisplayName,
                            LoginName = principal.LoginName,
                            PrincipalID = principal.PrincipalID,
                            GroupId = principal.GroupId,
                            Email = principal.Email,
                            LanguageTag = principal.LanguageTag,
                            Type = principal.Type
                        }).ToList();
                }
            };


            return _cacheManager.ExecuteCached<IEnumerable<PrincipalDto>>(function, CacheDuration.Long,
                CacheDuration.Medium, cacheKey);
        }


        /// <summary>
        /// Ensures a Group row exists for groupId, storing it as both GroupId and ADId, and returns
        /// its id. Only a newly inserted group triggers a sync and has its DisplayName read back.
        /// For an existing group, the returned DTO has no DisplayName.
        /// </summary>
        private PrincipalDto getGroupPrincipal(MeldeviaContainer db, Guid groupId, string displayName)
        {
            // Both branches return one row. An insert reports @@IDENTITY as LastInsertedId, while
            // an existing group reports principalId. The status literal is lowercase "new" here,
            // unlike "New" in the user MERGE.
            var cmdText = @"IF NOT EXISTS(SELECT GroupId, DisplayName FROM dbo.Principal WHERE GroupId = @GroupId) BEGIN     INSERT INTO dbo.Principal (GroupId, DisplayName, Type, ADId)     VALUES (@GroupId, @DisplayName, @PrincipalType, @ADId)     SELECT 'new' as status, @@IDENTITY as LastInsertedId END ELSE BEGIN     SELECT 'existing' as status, principalId from dbo.Principal WHERE GroupId = @GroupId END";

            var cmd = db.Database.Connection.CreateCommand();
            // The context's connection is opened by hand for the raw command and closed again at
            // the end of the method.
            cmd.Connection.Open();
            cmd.CommandText = cmdText;

            cmd.Parameters.Add(new SqlParameter("GroupId", groupId));
            // A null display name is stored as an empty string.
            cmd.Parameters.Add(new SqlParameter("DisplayName", displayName ?? ""));
            cmd.Parameters.Add(new SqlParameter("PrincipalType", (int)PrincipalType.Group));
            cmd.Parameters.Add(new SqlParameter("ADId", groupId));

            PrincipalDto groupPrincipal;
            using (var reader = cmd.ExecuteReader())
            {
                reader.Read();

                var status = Utilities.Utilities.IsNull(reader["status"], string.Empty);

                groupPrincipal = new PrincipalDto
                {
                    GroupId = groupId,
                    PrincipalID = status == "new" ? (int)Utilities.Utilities.IsNull(reader["LastInsertedId"], (decimal)0) : Utilities.Utilities.IsNull(reader["principalId"], 0),
                    Type = PrincipalType.Group
                };
                if (status == "new")
                {
                    _principalSyncronizer.SyncronizeGroup(groupId);
                    // The reader must be closed before the same command runs again on this
                    // connection. The @GroupId parameter stays bound for the follow-up query.
                    reader.Close();
                    cmd.CommandText = "SELECT displayName from Principal where GroupId = @GroupId";
                    // Read after SyncronizeGroup has run, so the DTO carries the name the row
                    // holds after the sync rather than the one passed in.
                    groupPrincipal.DisplayName = (string)cmd.ExecuteScalar();
                }
            }
            cmd.Connection.Close();
            return groupPrincipal;
        }

        /// <summary>
        /// Updated optimistic implementations.
        /// Uses optimistic read of user and AD lookup. The short DB lookup should be a bit faster. But the AD lookup is the real heavy one.
        /// Returns the principal read back after the merge
        /// </summary>
        private PrincipalDto getUserPrincipal(MeldeviaContainer db, string loginName)
        {
            AzureUser adUser;
            // "Everybody", in any case, gets a local AzureUser holding only a DisplayName, so no
            // directory call is made for it.
            if (string.Equals(loginName, "Everybody", StringComparison.OrdinalIgnoreCase))
            {
                adUser = new AzureUser() { DisplayName = loginName };
            }
            else
            {
                adUser = _adManager.GetUser(loginName);
            }
            // An existing row is returned even when the directory returned null, so users already
            // stored still resolve after they leave the directory.
            var existingUser = getUserPrincipalOptimistic(db, loginName, adUser);
            if (existingUser != null) return existingUser;

            // Reached only when no row exists. Without a directory entry there is no data to
            // insert.
            if (adUser == null)
            {
                throw new Exception($"User not found in AD: '{loginName}'");
            }

            var mergeCmdObj = db.Database.Connection.CreateCommand();
            mergeCmdObj.Connection.Open();
            mergeCmdObj.CommandText = UserPrincipalSql;
            mergeCmdObj.Parameters.Add(new SqlParameter("LoginName", loginName));
            mergeCmdObj.Parameters.Add(new SqlParameter("DisplayName", adUser.DisplayName));
            mergeCmdObj.Parameters.Add(new SqlParameter("Email", adUser.Email ?? ""));
            mergeCmdObj.Parameters.Add(new SqlParameter("Type", (int)PrincipalType.User));
            // Every newly merged user starts with the language tag "en-us".
            mergeCmdObj.Parameters.Add(new SqlParameter("LanguageTag", "en-us"));
            mergeCmdObj.Parameters.Add(new SqlParameter("ADId", adUser.Id));

            PrincipalDto user;
            using (var reader = mergeCmdObj.ExecuteReader())
            {
                // The MERGE-plus-UNION batch yields a single row, whether the user was just
                // inserted or already existed.
                reader.Read();
                user = new PrincipalDto
                {
                    LoginName = Utilities.Utilities.IsNull(reader["loginName"], string.Empty),
                    DisplayName = Utilities.Utilities.IsNull(reader["displayName"], string.Empty),
                    PrincipalID = Utilities.Utilities.IsNull(reader["principalId"], 0),
                    Email = Utilities.Utilities.IsNull(reader["Email"], string.Empty),
                    LanguageTag = Utilities.Utilities.IsNull(reader["LanguageTag"], "en-us"),
                    Type = PrincipalType.User
                };
                // "New" matches the status literal in UserPrincipalSql. The user's groups are
                // synced only when this call inserted the row, not when it found one.
                if (Utilities.Utilities.IsNull(reader["status"], string.Empty) == "New")
                {
                    _principalSyncronizer.SyncronizeUsersGroups(loginName);
                }
            }
            mergeCmdObj.Connection.Close();
            return user;
        }

        /// <summary>
        /// Optimistic read. Looks up an existing principal by login name first, so the MERGE statement is only issued when none exists.
        /// </summary>
        private PrincipalDto getUserPrincipalOptimistic(MeldeviaContainer db, string loginName, AzureUser adUser)
        {
            // Plain read by login with no locking. It returns null when no row exists, which tells
            // getUserPrincipal to fall through to the MERGE.
            var cmd = db.Database.Connection.CreateCommand();
            cmd.Connection.Open();
            cmd.CommandText =
                "SELECT TOP 1 PrincipalId, [Type], DisplayName, LoginName, Email, LanguageTag, 'Existing' AS [Status] FROM dbo.Principal WHERE LoginName=@LoginName";
            cmd.Parameters.Add(new SqlParameter("LoginName", loginName));

            PrincipalDto user = null;
            using (var reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    //We have a pre-existing principal, and don't need to issue the MERGE statement
                user = new PrincipalDto
                {
                    LoginName = Utilities.Utilities.IsNull(reader["loginName"], string.Empty),
                    DisplayName = Utilities.Utilities.IsNull(reader["displayName"], string.Empty),
                    PrincipalID = Utilities.Utilities.IsNull(reader["principalId"], 0),
                    Email = Utilities.Utilities.IsNull(reader["Email"], adUser?.Email ?? ""),
                    LanguageTag = Utilities.Utilities.IsNull(reader["LanguageTag"], "en-us"),
                    Type = PrincipalType.User
                };
            }
        }
            cmd.Connection.Close();
            return user;
        }

        /// <summary>
        /// Returns every principal of any type whose Members include this id. The result is cached
        /// under "Principal.Groups.{id}" with medium durations for both arguments.
        /// </summary>
        public IEnumerable<PrincipalDto> GetUserGroups(int principalId)
        {
            var cacheKey = $"Principal.Groups.{principalId}";

            Func<IEnumerable<PrincipalDto>> function = () =>
            {
                var groups = new List<PrincipalDto>();
                using (var dbContext = new MeldeviaContainer())
                {
                    groups = dbContext.Principal
                        .Where(p => p.Members.Any(m => m.PrincipalID == principalId))
                        .Select(p => new PrincipalDto
                        {
                            DisplayName = p.DisplayName,
                            LoginName = p.LoginName,
                            PrincipalID = p.PrincipalID,
                            GroupId = p.GroupId,
                            Email = p.Email,
                            LanguageTag = p.LanguageTag,
                            Type = p.Type
                        }).ToList();
                }
                return groups;
            };

            return _cacheManager.ExecuteCached(function, CacheDuration.Medium, CacheDuration.Medium, cacheKey);
        }

        /// <summary>
        /// Replaces a group's membership by deleting all its grouping rows, then inserting the
        /// given members in batches of 50. The method uses the caller's context connection, opening
        /// it only when it is not already open, and leaves it open.
        /// </summary>
        public void MapGroupPrincipals(MeldeviaContainer db, int groupPrincipalId, IEnumerable<int> memberPrincipalIds)
        {
            try
            {
                // Materialized once, so Count and GetRange work on a stable list even when the
                // input is a deferred query.
                var ids = memberPrincipalIds.ToList();
                var count = ids.Count();

                var cmd = db.Database.Connection.CreateCommand();
                if (cmd.Connection.State != ConnectionState.Open)
                {
                    cmd.Connection.Open();
                }

                //Delete existing
                cmd.CommandText = "DELETE FROM PrincipalGrouping WHERE Groups_PrincipalID = @GroupPrincipalId";
                cmd.Parameters.Add(new SqlParameter("GroupPrincipalId", groupPrincipalId));
                cmd.ExecuteNonQuery();

                //Insert new
                const int batchSize = 50;
                var insertPartial = @"INSERT INTO PrincipalGrouping(Groups_PrincipalID, Members_PrincipalID) VALUES";
                // Batch sizes come from the remainder. For example, 120 ids give i=0 with 50 ids,
                // i=50 with 50 ids, then i=100 with 20 ids. With no ids, the loop does not run and
                // the group ends up with no members.
                for (int i = 0; i < count; i += batchSize)
                {
                    var take = batchSize;
                    if (count - i < batchSize)
                    {
                        take = count - i;
                    }

                    var segment = ids.GetRange(i, take);
                    // Placeholder names restart at 0 in each batch. Three ids give
                    // "(@GroupPrincipalId, @MemberPrincipalId_0),(@GroupPrincipalId,
                    // @MemberPrincipalId_1),(@GroupPrincipalId, @MemberPrincipalId_2)". Aggregate
                    // never sees an empty segment, because take is at least 1.
                    var values = segment.Select((x, idx) => $"(@GroupPrincipalId, @MemberPrincipalId_{idx})").Aggregate((y, z) => y + "," + z);

                    // A fresh command for each batch, so parameters from earlier batches are not
                    // carried over.
                    cmd = db.Database.Connection.CreateCommand();
                    cmd.CommandText = insertPartial + " " + values;

                    cmd.Parameters.Add(new SqlParameter("GroupPrincipalId", groupPrincipalId));
                    for (var memberIndex = 0; memberIndex < segment.Count; memberIndex++)
                    {
                        cmd.Parameters.Add(new SqlParameter($"MemberPrincipalId_{memberIndex}", segment[memberIndex]));
                    }

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same replacement using a context of its own, which is disposed when the call ends.
        /// </summary>
        public void MapGroupPrincipals(int groupPrincipalId, IEnumerable<int> memberPrincipalIds)
        {
            try
            {
                using (var dbContext = new MeldeviaContainer())
                {
                    MapGroupPrincipals(dbContext, groupPrincipalId, memberPrincipalIds);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Updates the row with the given id, or inserts one when the id is 0 or unknown. Audience,
        /// CustomAudience and HiddenAudience names must be unique across all principals, ignoring
        /// case, and these types get a new GroupId if they have none. The returned DTO is a new
        /// object without Members.
        /// </summary>
        public PrincipalDto SavePrincipal(PrincipalDto principal)
        {
            try
            {
                Principal objPrincipal = null;
                //Save user
                using (var dbContext = new MeldeviaContainer())
                {
                    if (principal.PrincipalID > 0)
                    {
                        objPrincipal =
                            dbContext.Principal.FirstOrDefault(p => p.PrincipalID == principal.PrincipalID);
                    }
                    if (objPrincipal != null)
                    {
                        // The uniqueness check leaves out the row being updated, so saving an
                        // audience under its own name passes.
                        if (principal.Type == PrincipalType.Audience || principal.Type == PrincipalType.CustomAudience || principal.Type == PrincipalType.HiddenAudience)
                        {
                            var principalEntity =
                                dbContext.Principal.FirstOrDefault(
                                    p =>
                                        p.PrincipalID != objPrincipal.PrincipalID &&
                                        p.DisplayName.ToLower() == principal.DisplayName.ToLower());
                            if (principalEntity != null)
                            {
                                throw new Exception(principal.Type + " '" + principal.DisplayName + "' already exsits");
                            }
                            if (!principal.GroupId.HasValue)
                                principal.GroupId = Guid.NewGuid();
                        }
                        objPrincipal.Type = principal.Type;
                        objPrincipal.DisplayName = principal.DisplayName;
                        objPrincipal.LoginName = principal.LoginName;
                        objPrincipal.Email = principal.Email;
                        objPrincipal.GroupId = principal.GroupId;
                        objPrincipal.SearchQuery = principal.SearchQuery;
                        objPrincipal.LanguageTag = principal.LanguageTag;
                    }
                    else
                    {
                        if (principal.Type == PrincipalType.Audience || principal.Type == PrincipalType.CustomAudience || principal.Type == PrincipalType.HiddenAudience)
                        {
                            // On insert, any existing principal with the same name blocks the
                            // save, whatever its type.
                            var principalEntity =
                                dbContext.Principal.FirstOrDefault(
                                    p => p.DisplayName.ToLower() == principal.DisplayName.ToLower());
                            if (principalEntity != null)
                            {
                                throw new Exception(principal.Type + " '" + principal.DisplayName + "' already exsits");
                            }
                            if (!principal.GroupId.HasValue)
                                principal.GroupId = Guid.NewGuid();
                        }
                        objPrincipal = new Principal
                        {
                            Type = principal.Type,
                            DisplayName = principal.DisplayName,
                            LoginName = principal.LoginName,
                            Email = principal.Email,
                            GroupId = principal.GroupId,
                            SearchQuery = principal.SearchQuery,
                            LanguageTag = principal.LanguageTag,
                        };
                        // The identity value is only assigned by SaveChanges below, which is why
                        // PrincipalID is copied after that call.
                        objPrincipal = dbContext.Principal.Add(objPrincipal);
                    }
                    dbContext.SaveChanges();
                    principal.PrincipalID = objPrincipal.PrincipalID;
                    if (principal.Type == PrincipalType.CustomAudience)
                    {
                        // Runs after SaveChanges, so the new id exists. Members must be non-null
                        // for CustomAudience. The membership is replaced through this same
                        // context's connection.
                        MapGroupPrincipals(dbContext, objPrincipal.PrincipalID,
                            principal.Members.Select(x => x.PrincipalID));
                    }
                }

                PrincipalDto savedPrincipal = null;
                if (objPrincipal != null)
                {
                    savedPrincipal = new PrincipalDto
                    {
                        Type = principal.Type,
                        DisplayName = principal.DisplayName,
                        LoginName = principal.LoginName,
                        PrincipalID = principal.PrincipalID,
                        GroupId = principal.GroupId,
                        Email = principal.Email,
                        SearchQuery = principal.SearchQuery,
                        LanguageTag = principal.LanguageTag
                    };
                }
                // Evicts the id entry. For a principal with a login, it also evicts the login
                // entry and refills it through EnsurePrincipal, which can call the directory.
                _cacheManager.Remove($"Principal.{principal.PrincipalID}");
                if (!string.IsNullOrWhiteSpace(principal.LoginName))
                {
                    _cacheManager.Remove(GetCacheKey(principal.LoginName));
                    this.EnsurePrincipal(principal.LoginName); //Re-create cache
                }
                return savedPrincipal;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Removes every grouping row where the principal is the group or a member, then the
        /// principal row, in one batch on an explicitly opened connection.
        /// </summary>
        public void DeletePrincipal(int principalId)
        {
            try
            {
                using (var dbContext = new MeldeviaContainer())
                {
                    var cmd = dbContext.Database.Connection.CreateCommand();
                    cmd.Connection.Open();


                    cmd.CommandText =
                        $"DELETE FROM PrincipalGrouping WHERE Groups_PrincipalID={principalId} OR Members_PrincipalID={principalId}; DELETE FROM Principal WHERE PrincipalID={principalId}";
                    cmd.ExecuteNonQuery();
                    cmd.Connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Resolves the user first, creating the row if needed, then lists non-user principals with
        /// a GroupId that have the user as a member. The list is cached under
        /// "Principal.GroupIds.{login}".
        /// </summary>
        public IEnumerable<PrincipalDto> GetUserMeldeviaGroups(string loginName)
        {
            var cacheKey = "Principal.GroupIds." + loginName;

            Func<IEnumerable<PrincipalDto>> function = () =>
            {
                using (var dbContext = new MeldeviaContainer())
                {
                    var user = getUserPrincipal(dbContext, loginName);
                    return dbContext.Principal
                        .Where(p => p.Type != PrincipalType.User && p.GroupId != null && p.Members.Any(m => m.PrincipalID == user.PrincipalID))
                        .Select(p => new PrincipalDto
                        {
                            DisplayName = p.DisplayName,
                            LoginName = p.LoginName,
                            PrincipalID = p.PrincipalID,
                            GroupId = p.GroupId,
                            Email = p.Email,
                            LanguageTag = p.LanguageTag,
                            Type = p.Type,
                            SearchQuery = p.SearchQuery,
                        }).ToList();
                }
            };

            return _cacheManager.ExecuteCached(function, CacheDuration.Medium,
                CacheDuration.Medium, cacheKey);
        }
        /// <summary>
        /// An empty lookup list means no restriction and returns true. Otherwise, any shared
        /// GroupId returns true. .Value cannot fail, because the group query keeps only rows with a
        /// GroupId.
        /// </summary>
        public bool UserIsInMeldeviaGroups(string loginName, IEnumerable<Guid> lookupGroupIds)
        {
            if (!lookupGroupIds.Any())
            {
                return true;
            }
            return GetUserMeldeviaGroups(loginName).Any(g => lookupGroupIds.ToList().Contains(g.GroupId.Value));
        }

        public bool ForgetUser(string loginName)
        {
            using (var dbContext = new MeldeviaContainer())
            {
                var cmd = dbContext.Database.Connection.CreateCommand();
                cmd.Connection.Open();
                cmd.Parameters.Add(new SqlParameter("LoginName", loginName));
                cmd.Parameters.Add(new SqlParameter("Type", (int)PrincipalType.User));

                // Comments
                cmd.CommandText = @"UPDATE Comment
                                     SET Content = REPLACE(Content, '@' + REPLACE(DisplayName, ' ', ''), '@(removed)') 
                                     FROM Principal
                                     WHERE LoginName=@LoginName AND [Type] = @Type";
                // The content updates must run before the Principal update, because they read
                // DisplayName from the principal row that the last statement overwrites.
                cmd.ExecuteNonQuery();

                // Notebooks
                cmd.CommandText = @"UPDATE NB_Item
                                     SET Content = REPLACE(Content, '@' + REPLACE(DisplayName, ' ', ''), '@(removed)') 
                                     FROM Principal
                                     WHERE LoginName=@LoginName AND [Type] = @Type";
                cmd.ExecuteNonQuery();

                // Principal
                cmd.CommandText = @"UPDATE dbo.Principal 
                                     SET DisplayName = '(removed)', LoginName = '(removed)', Email = '(removed)'
                                     WHERE LoginName=@LoginName AND [Type] = @Type";
                // The same two parameters serve all three statements, since only CommandText
                // changes between them.
                cmd.ExecuteNonQuery();
            }
            // Evicts cached principal data through RemoveAll with the "Principal" prefix, so no
            // lookup keeps serving the old name, login or email.
            _cacheManager.RemoveAll("Principal");
            return true;
        }
        
        /// <summary>
        /// Forces a sync of one directory group through the synchronizer and always reports true.
        /// </summary>
        public bool SingleAdGroupSync(Guid groupId)
        {
            _principalSyncronizer.SyncronizeGroup(groupId);
            return true;
        }

    }
}
