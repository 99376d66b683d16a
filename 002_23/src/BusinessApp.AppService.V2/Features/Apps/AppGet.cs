/*
 * Looks an app up by exact name through the unit of work and maps it to an AppResult. A miss is
 * not an error; it returns a result carrying only the requested name.
 */
using System.Linq;
using BusinessApp.AppService.V2.ResponseModels;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;

namespace BusinessApp.AppService.V2.Features.Apps
{
    // The app of the given name; an AppResult with Id 0 when there is none.
    public class AppGet
    {
        private readonly IBusinessAppUnitOfWork _uow;

        public AppGet(IBusinessAppUnitOfWork uow)
        {
            _uow = uow;
        }

        public AppResult Get(Command command)
        {
            var app = _uow.GetRepository<BA_App>().Query().FirstOrDefault(a => a.Name == command.Name);
            // On a miss SiteTemplatePath stays null as well, so callers can test the result
            // instead of catching an exception.
            return app == null ? new AppResult { Name = command.Name } : new AppResult { Id = app.Id, Name = app.Name, SiteTemplatePath = app.SiteTemplatePath };
        }

        public class Command
        {
            public string Name { get; set; }
        }
    }
}
