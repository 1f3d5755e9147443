/*
 * Navigation parameters that pair a project id with a list of selected ids.
 */
using System;
using System.Collections.Generic;

namespace Models.Navigation
{
    public class SharedFavouritesNavModel
    {
        public Guid ProjectId { get; set; }

        public List<Guid> SelectedIds { get; set; }
    }
}
