/*
 * Contract for listing, reading, adding, updating and deleting link categories, split into
 * corporate ones and user ones; user listings and user adds and updates are tied to a view, given
 * as its Guid or, for listings, as a loaded PL_View, and deletes report their outcome as a bool.
 */
using System;
using System.Collections.Generic;
using Briretro.DAL.EF.DAL;
using PersonalLink.BLL.Objects;

namespace PersonalLink.BLL.Managers.Contracts
{
    public interface ILinkCategoryManager
    {
        List<CategoryDto> GetCorporateCategories();
        List<CategoryDto> GetCategoriesForAdmin(Guid viewId);
        List<CategoryDto> GetCategoriesForAdmin(PL_View view);
        List<CategoryDto> GetCategoriesForUser(Guid viewId);
        List<CategoryDto> GetCategoriesForUser(PL_View view);
        CategoryDto GetUserCategory(int categoryId);
        CategoryDto AddUserCategory(Guid viewId, CategoryDto categoryToAdd);
        CategoryDto UpdateUserCategory(Guid viewId, CategoryDto categoryToUpdate);
        bool DeleteUserCategory(int categoryId);
        CategoryDto GetCorporateCategory(int categoryId);
        CategoryDto AddCorporateCategory(CategoryDto categoryToAdd);
        CategoryDto UpdateCorporateCategory(CategoryDto categoryToUpdate);
        bool DeleteCorporateCategory(int categoryId);
        bool SetLinkOrder(Guid viewId, List<CategoryDto> categories, bool isAdmin);
    }
}
