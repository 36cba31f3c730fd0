/*
 * Raises the generic event by id with a null payload.
 */
using System;

namespace SolbeLor.Tools.Common.Events;

public class GlobalSystemEvent(string id) : GlobalSystemEvent<EventArgs<object>>(id)
{
    public void Raise()
    {
        Raise(null);
    }
}
