/*
 * Mail template names per course instance, one row per instance keyed by its id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BusinessApp.Model
{
    // The mail templates (file names under MeldeviaTemplates/CourseManagement/Templates/EmailTemplates/) of a course instance;
    // a new configuration names the templates shipped with the program.
    public class Courses_InstanceConfiguration
    {
        /// <summary>
        /// Not generated by the database: the instance id must be set before insert, and an
        /// instance can have only one row.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int InstanceId { get; set; }
        /// <summary>
        /// Each initialiser holds that template's default, so a row saved without setting a
        /// template keeps the shipped file name.
        /// </summary>
        public string SignupTemplate { get; set; } = "Signup.xml";
        public string DeregisterTemplate { get; set; } = "Deregister.xml";
        public string MessageToTeacherTemplate { get; set; } = "MessageToTeacher.xml";
        public string CourseCanceledTemplate { get; set; } = "CourseCanceled.xml";
        public string ShareTemplate { get; set; } = "Share.xml";
        /// <summary>
        /// Under Entity Framework's default mapping the property name is the column name, so
        /// renaming it changes the column it maps to.
        /// </summary>
        public string RegisterColleagureTemplate { get; set; } = "RegisterColleague.xml";
        public string AddedToWaitinglistTemplate { get; set; } = "AddedToWaitingList.xml";
        public string NoLongerOnWaitinglistTemplate { get; set; } = "NoLongerOnWaitingList.xml";
        public string MetadataChangedTemplate { get; set; } = "MetadataChanged.xml";
        public string PrintParticipantsTemplate { get; set; } = "PrintParticipants.xml";
        public string CalendarInviteTemplate { get; set; } = "CalendarInvite.xml";
        public string CalendarCancelTemplate { get; set; } = "CalendarCancel.xml";
        public string UserMovedFromWaitingListTemplate { get; set; } = "MovedFromWaitingList.xml";
    }
}
