using System.Data.Entity;
using Briretro.DAL.EF.DAL;

namespace BusinessApp.Model
{
    // The BusinessApp tables live in the Meldevia database and model (MeldeviaContainer.BusinessApp.cs).
    public class BriretroBusinessAppEntities : MeldeviaContainer
    {
        static BriretroBusinessAppEntities()
        {
            Database.SetInitializer<BriretroBusinessAppEntities>(null);
        }
    }
}
