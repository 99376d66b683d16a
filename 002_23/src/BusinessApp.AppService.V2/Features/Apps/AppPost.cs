/*
 * Validates and stores a new app. The name must be non-blank and must not already exist, which an
 * exact-name query checks before the add. The saved app is then returned with its assigned id.
 */
using System;
using System.Linq;
using BusinessApp.AppService.V2.ResponseModels;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;

namespace BusinessApp.AppService.V2.Features.Apps
{
    // Creates an app; SiteTemplatePath names the template its new instances are set up from (none when empty).
    public class AppPost
    {
        private readonly IBusinessAppUnitOfWork _uow;

        public AppPost(IBusinessAppUnitOfWork uow)
        {
            _uow = uow;
        }

        public AppResult Post(Command command)
        {
            if (string.IsNullOrWhiteSpace(command.Name))
            {
                throw new ArgumentException("An app needs a name");
            }

            if (_uow.GetRepository<BA_App>().Query().Any(a => a.Name == command.Name))
            {
                throw new ArgumentException("An app named " + command.Name + " exists");
            }

            // Only a null or empty path becomes null; a whitespace-only path is stored as given.
            var app = new BA_App { Name = command.Name, SiteTemplatePath = string.IsNullOrEmpty(command.SiteTemplatePath) ? null : command.SiteTemplatePath };
            _uow.GetRepository<BA_App>().Add(app);
            _uow.SaveChanges();
            // The returned Id is read after SaveChanges, so it is the stored app's id.
            return new AppResult { Id = app.Id, Name = app.Name, SiteTemplatePath = app.SiteTemplatePath };
        }

        public class Command
        {
            public string Name { get; set; }
            public string SiteTemplatePath { get; set; }
        }
    }
}
