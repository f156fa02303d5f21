/*
 * The slot query's JSON array, read directly into a list.
 */
using System.Collections.Generic;

namespace IO.Swagger.Model
{
    public class Slots : List<Slot>
    {
    }
}
