/*
 * Supplies the current user's department smart words for replacement in text. The department name
 * is always added, and the department's URL is added only when that name is not blank.
 */
using Briretro.BLL.Managers;
using Briretro.BLL.SmartWords;
using System.Collections.Generic;

namespace Briretro.BLL.SmartWords
{
    public class DepartmentSmartWordCollection : SmartWordCollection
    {
        private readonly IUserInfo _userInfo;
        private readonly IDepartmentManager _departmentManager;

        public DepartmentSmartWordCollection(IUserInfo userInfo,
            IDepartmentManager departmentManager)
        {
            _userInfo = userInfo;
            _departmentManager = departmentManager;
        }

        protected override List<ISmartWord> GetSmartWords()
        {
            var words = new List<ISmartWord>();

            var department = _userInfo.Department;
            words.Add(new SmartWord("departmentname", department));
            // A null or blank department skips the manager lookup; the name word is still added,
            // and SmartWord leaves the text unchanged when its value is null or empty.
            if (!string.IsNullOrWhiteSpace(department))
            {
                var metaDepartment = _departmentManager.GetDepartment(department);
                words.Add(new SmartWord("departmenturl", metaDepartment.Url));
            }

            return words;
        }
    }
}
