/*
 * Small contracts for database entities: an integer Id, a string NumberIndex and an IsProtected
 * flag.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    public interface IBaseEntity
    {
        int Id { get; set; }
    }

    public interface INumberIndex
    {
        string NumberIndex { get; set; }
    }

    public interface IProtected
    {
        bool IsProtected { get; set; }
    }
}
