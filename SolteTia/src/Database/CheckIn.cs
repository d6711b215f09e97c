/*
 * Keeps one database row per object being processed, keyed by target type and target id; while
 * such a row exists, the object counts as busy. CheckCheckIn reports whether the object is free,
 * CreateCheckIn adds a row stamped with the current user id and the local time, and DeleteCheckIn
 * removes a row. GetCheckIn returns the row, and GetError turns it into a message naming the user
 * who holds it. Each operation has two overloads: one opens and disposes its own IPOContext, and
 * the other works on the caller's context, so several steps can share one context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SolteTia.Enums;
using SolteTia.Constants;

namespace SolteTia.Database
{
    [Table("CHECKIN")]
    public sealed class CheckIn : BaseEntity
    {
        /// <summary>
        /// вид операции
        /// </summary>
        public OperationType OperationType { get; set; }
        /// <summary>
        /// Дата операции
        /// </summary>
        public DateTime OperationDate { get; set; }
        /// <summary>
        /// идентификатор пользователя
        /// </summary>
        public int UserId { get; set; }
        /// <summary>
        /// Вид объекта, над которым выполняется операция
        /// </summary>
        public CheckInTargetType TargetType { get; set; }
        /// <summary>
        /// Id объекта, который редактируется
        /// </summary>
        public int TargetTypeID { get; set; }

        /// <summary>
        /// Fills this instance in memory only; nothing is added to a context or saved, so the
        /// caller must add it. The user comes from AppVariables.CurrentUserId and the date from the
        /// local clock.
        /// </summary>
        public void FillBy(OperationType operationType, CheckInTargetType targetType, int targetTypeId)
        {
                this.OperationType = operationType;
                this.TargetType = targetType;
                this.TargetTypeID = targetTypeId;
            this.UserId = AppVariables.CurrentUserId;
                this.OperationDate = DateTime.Now;
        }
        /*
         * Проверка объекта на нахождение в установленном статусе
         * входные значения: вид объекта, id объекта
         * результат вычисления: True - объект свободен для обработки, False - выполняется обработка объекта
         */
        public static bool CheckCheckIn(CheckInTargetType targetType, int targetTypeId)
        {
            // The context lives only for this one query and is disposed when the result is
            // returned.
            using (var c = new IPOContext())
                return CheckCheckIn(targetType, targetTypeId, c);
        }
        public static bool CheckCheckIn(CheckInTargetType targetType, int targetTypeId, IPOContext context)
        {
            // Any matching row makes the object busy, whatever its user or operation type. For
            // example, one row for (type, 5) gives Length 1, so the method returns false.
            int[] r = context.CheckIns
                .Where(e => e.TargetType == targetType && e.TargetTypeID == targetTypeId)
                .Select(e => e.Id).ToArray();
            return (r.Length == 0);
        }

        /// <summary>
        /// Argument order here is (operationType, targetTypeId, targetType), while CheckCheckIn and
        /// GetError take (targetType, targetTypeId).
        /// </summary>
        public static void CreateCheckIn(OperationType operationType, int targetTypeId, CheckInTargetType targetType)
        {
            using (var c = new IPOContext())
            {
                CheckIn checkIn = new CheckIn()
                {
                    OperationType = operationType,
                    UserId = AppVariables.CurrentUserId,
                    OperationDate = DateTime.Now,
                    TargetType = targetType,
                    TargetTypeID = targetTypeId
                };
                c.CheckIns.Add(checkIn);
                // The row is written at once, so other contexts see the object as busy right after
                // this call.
                c.SaveChanges();
            }
        }
        public static void CreateCheckIn(OperationType operationType, int targetTypeId, CheckInTargetType targetType, IPOContext context)
            {
                CheckIn checkIn = new CheckIn()
                {
                    OperationType = operationType,
                    UserId = AppVariables.CurrentUserId,
                    OperationDate = DateTime.Now,
                    TargetType = targetType,
                    TargetTypeID = targetTypeId
                };
                context.CheckIns.Add(checkIn);
                // SaveChanges runs on the caller's context, so any other pending changes that
                // context tracks are saved together with the new row.
                context.SaveChanges();
            }

        public static bool DeleteCheckIn(int targetTypeId, CheckInTargetType targetType)
        {
            using (var c = new IPOContext())
            {
                // Only the first matching row is removed. If several rows exist for the same
                // target, the rest stay and CheckCheckIn still reports the object as busy.
                CheckIn checkIn1 = c.CheckIns
                    .Where(x => x.TargetTypeID == targetTypeId && x.TargetType == targetType)
                    .FirstOrDefault();

                // False means no row was found and nothing was changed.
                if (checkIn1 == null)
                    return false;
                c.CheckIns.Remove(checkIn1);
                c.SaveChanges();
                return true;
            }
        }

public static bool DeleteCheckIn(int targetTypeId, CheckInTargetType targetType, IPOContext context)
        {
                CheckIn checkIn1 = context.CheckIns
                    .Where(x => x.TargetTypeID == targetTypeId && x.TargetType == targetType)
                    .FirstOrDefault();

                if (checkIn1 == null)
                    return false;
                // The row is only marked Deleted, and true is returned before anything is written.
                // It is removed when the caller later calls SaveChanges on the same context.
                context.Entry(checkIn1).State = System.Data.Entity.EntityState.Deleted;
                return true;
            
        }
        public static CheckIn GetCheckIn(int targetTypeId, CheckInTargetType targetType)
        {
            using (var c = new IPOContext())
            {
                // Returns the first matching row, or null when the object is free.
                CheckIn checkIn1 = c.CheckIns
                    .Where(x => x.TargetTypeID == targetTypeId && x.TargetType == targetType)
                    .FirstOrDefault();
                if (checkIn1 != null)
                    return checkIn1;
            }
            return null;
        }
        public static CheckIn GetCheckIn(int targetTypeId, CheckInTargetType targetType, IPOContext context)
        {
                CheckIn checkIn1 = context.CheckIns
                    .Where(x => x.TargetTypeID == targetTypeId && x.TargetType == targetType)
                    .FirstOrDefault();
                if (checkIn1 != null)
                    return checkIn1;
            return null;
        }


        public static string GetError(CheckInTargetType targetType, int targetTypeId)
        {
            using (var c = new IPOContext())
            {
                CheckIn checkIn1 = c.CheckIns
                    .Where(x => x.TargetTypeID == targetTypeId && x.TargetType == targetType)
                    .FirstOrDefault();
                if (checkIn1 != null)
                {
                    // If no user has this id, user?.FIO yields null and the message is built with
                    // an empty name.
                    IPO_USER user = c.IPO_USERS.Where(x => x.Id == checkIn1.UserId).FirstOrDefault();
                    return "Пользователь " + user?.FIO + " уже выполняет данную операцию.";
                }
            }
            // A null result means no check-in row was found, so there is no message to show.
            return null;
        }

        public static string GetError(CheckInTargetType targetType, int targetTypeId, IPOContext context)
        {
                CheckIn checkIn1 = context.CheckIns
                    .Where(x => x.TargetTypeID == targetTypeId && x.TargetType == targetType)
                    .FirstOrDefault();
                if (checkIn1 != null)
                {
                    IPO_USER user = context.IPO_USERS.Where(x => x.Id == checkIn1.UserId).FirstOrDefault();
                    return "Пользователь " + user?.FIO + " уже выполняет данную операцию.";
                }
            return null;
        }
    }
}
