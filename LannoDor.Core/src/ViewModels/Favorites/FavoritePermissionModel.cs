/*
 * Holds one permission choice for favorites, with its display name and the user ids it applies to.
 * Each setter raises change notification only when the value actually changes.
 */
using LannoDor.Client.Entities;
using LannoDor.Core.ViewModels.Browse;
using System;
using System.Collections.Generic;

namespace LannoDor.Core.ViewModels.Favorites
{
    public class FavoritePermissionModel : SelectableItemViewModel
    {
        private string _name;
        private FavoritePermission _permission;
        /// <summary>
        /// Starts empty, so the list can be read or added to before any assignment.
        /// </summary>
        private List<Guid> _users = new();

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public FavoritePermission Permission
        {
            get => _permission;
            set => SetProperty(ref _permission, value);
        }

        public List<Guid> Users
        {
            get => _users;
            set => SetProperty(ref _users, value);
        }
    }
}
