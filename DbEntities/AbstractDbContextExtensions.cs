/*
 * Generic query and change helpers for any IAbstractDbContext, built on its Set<T>(). The read
 * methods share GetEntities, which builds a deferred query with an optional filter. They differ in
 * whether they materialize it and whether failures are rewrapped as ApplicationException naming
 * the entity type and filter. The add and remove helpers only change tracked state, so nothing
 * reaches the database until SaveChanges runs.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace DbEntities
{
    public static class AbstractDbContextExtensions
    {

        #region Entities

        /// <summary>
        /// The try block only covers building the query. Execution is deferred, so database errors
        /// surface wherever the result is enumerated.
        /// </summary>
        private static IQueryable<T> GetEntities<T>(this IAbstractDbContext ctx, Expression<Func<T, bool>> whereExpression = null) where T : class
        {
            try
            {
                IQueryable<T> queryable = ctx.Set<T>().Select(currentEntity => currentEntity);

                if (whereExpression != null)
                {
                    queryable = queryable.Where(whereExpression);
                }

                return queryable;
            }
            catch(Exception exception)
            {
                throw new ApplicationException($"Unable to get entities of type '{typeof(T).Name}' using where: {whereExpression}", exception);
            }

        }

        public static T[] GetAllEntities<T>(this IAbstractDbContext ctx, Expression<Func<T, bool>> whereExpression = null) where T : class
        {
            try
            {
                // ToArray runs the query inside this try, so execution failures arrive wrapped in
                // ApplicationException.
                return ctx.GetEntities<T>(whereExpression).ToArray();
            }
            catch (Exception exception)
            {
                throw new ApplicationException($"Unable to get all entities of type '{typeof(T).Name}' using where: {whereExpression}", exception);
            }
        }

        public static IQueryable<T> GetAllEntitiesQueryable<T>(this IAbstractDbContext ctx, Expression<Func<T, bool>> whereExpression = null) where T : class
        {
            try
            {
                // Returns the deferred query. Errors raised later while enumerating it are not
                // wrapped by this method.
                return ctx.GetEntities<T>(whereExpression);
            }
            catch (Exception exception)
            {
                throw new ApplicationException($"Unable to get all entities of type '{typeof(T).Name}' using where: {whereExpression}", exception);
            }
        }

        public static T GetFirstEntity<T>(this IAbstractDbContext ctx, Expression<Func<T, bool>> whereExpression = null) where T : class
        {
            try
            {
                // First throws on an empty result, and the caller receives that as
                // ApplicationException.
                return ctx.GetEntities<T>(whereExpression).First();
            }
            catch (Exception exception)
            {
                throw new ApplicationException($"Unable to get first entity of type '{typeof(T).Name}' using where: {whereExpression}", exception);
            }
        }

        /// <summary>
        /// Returns first entity or NULL if not existent.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="ctx"></param>
        /// <param name="whereExpression"></param>
        /// <returns></returns>
        public static T GetFirstOrDefaultEntity<T>(this IAbstractDbContext ctx, Expression<Func<T, bool>> whereExpression = null) where T : class
        {
            // No wrapping here. An empty result gives null and any error propagates as thrown.
            return ctx.GetEntities(whereExpression).FirstOrDefault();
        }

        public static T AddToDb<T>(this IAbstractDbContext ctx, T item) where T : class
        {
            // Marks the item Added and returns it. The row is inserted on the next SaveChanges.
            return ctx.Set<T>().Add(item);
        }

        public static void RemoveFromDb<T>(this IAbstractDbContext ctx, Expression<Func<T, bool>> whereExpression) where T : class
        {
            // Loads every matching row into memory before marking them deleted, so each row is
            // fetched and then deleted individually on save.
            var itemsToRemove = ctx.Set<T>()
                .Where(whereExpression)
                .ToList();

            ctx.RemoveItemsFromDb(itemsToRemove);
        }

        public static void RemoveFromDb<T>(this IAbstractDbContext ctx, T item) where T : class
        {
            ctx.Set<T>().Remove(item);
        }

        public static void RemoveItemsFromDb<T>(this IAbstractDbContext ctx, System.Collections.Generic.IEnumerable<T> items) where T : class
        {
            ctx.Set<T>().RemoveRange(items);
        }

        #endregion
    }
}
