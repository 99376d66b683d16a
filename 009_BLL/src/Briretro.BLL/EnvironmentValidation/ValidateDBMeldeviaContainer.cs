/*
 * Checks that the database behind the MeldeviaContainer Entity Framework context can be reached by
 * opening and then closing its underlying connection. It reports Success or Failed, and the
 * duplicate-principal check names this type as a dependency.
 */
using System;
using System.Collections.Generic;
using DirectoryServices = System.DirectoryServices;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Web.Security;
using System.Web;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.InterfaceEntities;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.EF.Translations;
using AutoMapper;
using Briretro.DAL.EF.Entities;
using AutoMapper.QueryableExtensions;
using System.Security.Claims;
using Briretro.BLL.Objects;
using System.Web.Configuration;
using Microsoft.SharePoint.Client.UserProfiles;
using System.Data.OleDb;
using Briretro.DAL.EF.Interfaces;
using System.Data.SqlClient;
using System.Data.Common;
using MoreLinq;
using System.Data.Entity;

namespace Briretro.BLL.EnvironmentValidation
{
    public class ValidateDBMeldeviaContainer : IEnvironmentValidation
    {
        public IEnumerable<Type> DependentValidations => null;

        public string TestName
        {
            get
            {
                return "Is the database connectionstring 'MeldeviaContainer' accessible";
            }
        }

        public bool AnonymousContextAllowed
        {
            get
            {
                return true;
            }
        }

        bool IEnvironmentValidation.ShouldRunInThisContext
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Never assigned, so it stays null and no automatic repair is offered for a failed
        /// connection.
        /// </summary>
        public Func<IssueFixResult> FixIssue { get; }

        public EnvironmentValidationResult Run(bool isAnonymousContext)
        {
            try
            {
                // The using block disposes the context both on the success path and when Open
                // throws.
                using (var db = new MeldeviaContainer())
                {
                    // Opening the raw connection proves that the connection string, server and
                    // credentials work, without running any query or loading the model.
                    db.Database.Connection.Open();
                    db.Database.Connection.Close();
                    return new EnvironmentValidationResult(EnvironmentValidationStatus.Success, "Connection successfull");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including configuration or login errors, becomes Failed. Its
                // message is appended only outside the anonymous context.
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed,
                    "Connection failed" + (isAnonymousContext ? "" : (": " + ex.Message)));
            }
        }
    }
}
