/*
 * Primary-key helpers for EF Core entities: key lookup, getters for key values, key comparison,
 * and LINQ predicates that match one or many keys. The predicate builders start from
 * GetPrimaryKey. BuildKeyPropertyAccess reaches each key column, and EnsureValueAssignable checks
 * each supplied value against the key's CLR type before it becomes a constant. EntityEntry helpers
 * set modified flags and current values with the same type check. The two MethodInfo properties
 * are resolved once during type initialization.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Common.NETCore.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Common.EntityFramework.Utility;

public static class Build
{
    /// <summary>
    /// Both lookups run in the type initializer. If one throws, the first use of any Build member
    /// fails with a TypeInitializationException.
    /// </summary>
    internal static MethodInfo EfPropertyMethod { get; } = ResolveEfPropertyMethod();

    internal static MethodInfo EnumerableContainsMethod { get; } = ResolveEnumerableContainsMethod();

    /// <summary>
    /// Looks the entity up by its exact CLR type. It throws if the type is not in the model or has
    /// no primary key, as happens with keyless entity types.
    /// </summary>
    public static IKey GetPrimaryKey<TEntity>(DbContext dbContext)
    {
        IEntityType? entityType = dbContext.Model.FindEntityType(typeof(TEntity));
        if (entityType == null)
        {
            throw new InvalidOperationException("Type " + typeof(TEntity).FullName + " was not found in the DbContext model.");
        }
        return entityType.FindPrimaryKey()
               ?? throw new InvalidOperationException("Type " + typeof(TEntity).FullName + " had no primary key");
    }

    /// <summary>
    /// Returns one getter per key property, in key.Properties order. GetEntityKeyValues and
    /// KeysMatch depend on that order. A shadow key property has no PropertyInfo and causes a
    /// throw.
    /// </summary>
    public static Func<TEntity, object>[] GetKeyValueGetters<TEntity>(IKey key)
        where TEntity : class
    {
        IReadOnlyList<IProperty> keyProperties = key.Properties;
        Func<TEntity, object>[] keyValueGetter = new Func<TEntity, object>[keyProperties.Count];
        for (int i = 0; i < keyProperties.Count; i++)
        {
            PropertyInfo? keyPropertyInfo = keyProperties[i].PropertyInfo;
            if (keyPropertyInfo == null)
            {
                throw new InvalidOperationException($"Key property '{keyProperties[i].Name}' on '{typeof(TEntity).FullName}' does not have a CLR property.");
            }

            Func<TEntity, object>? getter = keyPropertyInfo.GetValueGetter<TEntity>();
            if (getter == null)
            {
                throw new InvalidOperationException($"Key property getter for '{typeof(TEntity).FullName}.{keyPropertyInfo.Name}' could not be created.");
            }

            keyValueGetter[i] = getter;
        }
        return keyValueGetter;
    }

    /// <summary>
    /// The values come out in getter order. For a key (OrderId, LineNo), an entity with 7 and 2
    /// gives [7, 2].
    /// </summary>
    public static object[] GetEntityKeyValues<TEntity>(IReadOnlyList<Func<TEntity, object>> keyValueGetter, TEntity entity)
    {
        object[] entityKeyValues = new object[keyValueGetter.Count];
        for (int i = 0; i < keyValueGetter.Count; i++)
        {
            entityKeyValues[i] = keyValueGetter[i](entity);
        }
        return entityKeyValues;
    }

    /// <summary>
    /// Uses object.Equals, so boxed values compare by value and type: boxed int 5 equals boxed int
    /// 5, but not boxed long 5. keyValues needs at least as many items as there are getters, and
    /// extra items are ignored. With zero getters the result is true.
    /// </summary>
    public static bool KeysMatch<TEntity>(IReadOnlyList<Func<TEntity, object>> keyValueGetter, TEntity entity, IReadOnlyList<object> keyValues)
    {
        for (int i = 0; i < keyValueGetter.Count; i++)
        {
            if (!Equals(keyValueGetter[i](entity), keyValues[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Every property of the entry gets an explicit flag: listed names become modified and all
    /// others become unmodified. A new set compares names ordinally (case-sensitive), while a set
    /// passed in by the caller keeps its own comparer.
    /// </summary>
    public static void ApplyPropertyStates(EntityEntry entry, IEnumerable<string> propertyNames)
    {
        ISet<string> propertyNamesSet = propertyNames as ISet<string> ?? new HashSet<string>(propertyNames, StringComparer.Ordinal);
        foreach (PropertyEntry property in entry.Properties)
        {
            property.IsModified = propertyNamesSet.Contains(property.Metadata.Name);
        }
    }

    /// <summary>
    /// Values are applied in order. A bad name or a mistyped value throws midway and leaves earlier
    /// values already set.
    /// </summary>
    public static void ApplyPropertyValues(EntityEntry entry, IEnumerable<(string PropertyName, object? Value)> propertyValues)
    {
        foreach ((string propertyName, object? value) in propertyValues)
        {
            PropertyEntry property = entry.Property(propertyName);
            property.CurrentValue = EnsureValueAssignable(value, property.Metadata.ClrType);
        }
    }

    /// <summary>
    /// Works like the name-based overload, except that each property is chosen by a selector
    /// expression.
    /// </summary>
    public static void ApplyPropertyValues<TEntity>(EntityEntry<TEntity> entry, IEnumerable<(Expression<Func<TEntity, object>> Property, object? Value)> propertyValues)
        where TEntity : class
    {
        foreach ((Expression<Func<TEntity, object>> expression, object? value) in propertyValues)
        {
            PropertyEntry<TEntity, object> property = entry.Property(expression);
            property.CurrentValue = EnsureValueAssignable(value, property.Metadata.ClrType);
        }
    }

    /// <summary>
    /// Removes a single Convert node. When a value-type property is selected as object, e.g. e
    /// =&gt; e.Id with an int Id, the body is Convert(e.Id), and the member access sits underneath
    /// it.
    /// </summary>
    internal static MemberExpression ExtractMemberExpression(Expression expression, string parameterName)
    {
        if (expression is UnaryExpression unaryExpression
            && (unaryExpression.NodeType == ExpressionType.Convert || unaryExpression.NodeType == ExpressionType.ConvertChecked))
        {
            expression = unaryExpression.Operand;
        }

        return expression as MemberExpression
               ?? throw new ArgumentException("Property expression must be a member access.", parameterName);
    }

    /// <summary>
    /// Does no conversion, only checks. Null passes only for reference or Nullable&lt;T&gt; types,
    /// and instances of the target type pass unchanged. For a Nullable&lt;T&gt; target, a boxed T
    /// is also accepted. Anything else throws, e.g. an int 5 for a long property.
    /// </summary>
    internal static object? EnsureValueAssignable(object? value, Type propertyType)
    {
        if (value == null)
        {
            if (propertyType.IsValueType && Nullable.GetUnderlyingType(propertyType) == null)
            {
                throw new ArgumentException("Null is not valid for non-nullable property type '" + propertyType.FullName + "'.", nameof(value));
            }

            return null;
        }

        if (propertyType.IsInstanceOfType(value))
        {
            return value;
        }

        Type? underlyingType = Nullable.GetUnderlyingType(propertyType);
        if (underlyingType != null && underlyingType.IsInstanceOfType(value))
        {
            return Activator.CreateInstance(propertyType, value);
        }

        throw new ArgumentException($"Value type '{value.GetType().FullName}' cannot be assigned to property type '{propertyType.FullName}'.", nameof(value));
    }

    /// <summary>
    /// A mapped CLR property is read directly. A shadow property becomes
    /// EF.Property&lt;T&gt;(entity, name), which EF translates inside queries.
    /// </summary>
    internal static Expression BuildKeyPropertyAccess(ParameterExpression parameter, IProperty keyProperty)
    {
        if (keyProperty.PropertyInfo != null)
        {
            return Expression.Property(parameter, keyProperty.PropertyInfo);
        }

        return Expression.Call(
            EfPropertyMethod.MakeGenericMethod(keyProperty.ClrType),
            parameter,
            Expression.Constant(keyProperty.Name));
    }

    /// <summary>
    /// Builds entity.K1 == v1 &amp;&amp; entity.K2 == v2 and so on in key order. Each constant is
    /// typed as the key's CLR type so both operands of Equal match, e.g. an int? key compared with
    /// an int? constant. With no properties the body is the constant false.
    /// </summary>
    internal static Expression BuildKeyPredicateExpression(IKey key, ParameterExpression parameter, IReadOnlyList<object> keyValues)
    {
        if (key.Properties.Count != keyValues.Count)
        {
            throw new ArgumentException($"Key value count '{keyValues.Count}' does not match primary key count '{key.Properties.Count}'.", nameof(keyValues));
        }

        Expression? body = null;
        for (int i = 0; i < key.Properties.Count; i++)
        {
            IProperty keyProperty = key.Properties[i];
            Expression propertyAccess = BuildKeyPropertyAccess(parameter, keyProperty);
            ConstantExpression value = Expression.Constant(EnsureValueAssignable(keyValues[i], keyProperty.ClrType), keyProperty.ClrType);
            BinaryExpression comparison = Expression.Equal(propertyAccess, value);
            body = body == null ? comparison : Expression.AndAlso(body, comparison);
        }

        return body ?? Expression.Constant(false);
    }

    /// <summary>
    /// Gives a predicate for one entity's key, suitable for Where or FirstOrDefault.
    /// </summary>
    internal static Expression<Func<TEntity, bool>> BuildKeyPredicate<TEntity>(DbContext dbContext, object[] keyValues)
    {
        IKey key = GetPrimaryKey<TEntity>(dbContext);
        ParameterExpression parameter = Expression.Parameter(typeof(TEntity), "entity");
        return Expression.Lambda<Func<TEntity, bool>>(
            BuildKeyPredicateExpression(key, parameter, keyValues),
            parameter);
    }

    /// <summary>
    /// A sequence that is not a list is copied once, so it can be counted and indexed without
    /// enumerating the source twice.
    /// </summary>
    internal static Expression<Func<TEntity, bool>> BuildKeyPredicate<TEntity>(DbContext dbContext, IEnumerable<object[]> keyValues)
    {
        if (keyValues is IReadOnlyList<object[]> keyValueList)
        {
            return BuildKeyPredicate<TEntity>(dbContext, keyValueList);
        }

        return BuildKeyPredicate<TEntity>(dbContext, keyValues.ToList());
    }

    /// <summary>
    /// An empty key list matches nothing. The model lookup still runs first, so an unmapped type
    /// throws even when the list is empty.
    /// </summary>
    internal static Expression<Func<TEntity, bool>> BuildKeyPredicate<TEntity>(DbContext dbContext, IReadOnlyList<object[]> keyValues)
    {
        IKey key = GetPrimaryKey<TEntity>(dbContext);
        if (keyValues.Count == 0)
        {
            return entity => false;
        }

        // For a single-column key, the values are flattened for a Contains call that EF can
        // translate to IN. For example, [[1],[2],[3]] becomes {1,2,3}.Contains(entity.Id).
        if (key.Properties.Count == 1)
        {
            object[] mergedValues = new object[keyValues.Count];
            for (int i = 0; i < keyValues.Count; i++)
            {
                object[] currentKey = keyValues[i] ?? throw new ArgumentException("Key values cannot be null.", nameof(keyValues));
                if (currentKey.Length != 1)
                {
                    throw new ArgumentException($"Key value count '{currentKey.Length}' does not match primary key count '{key.Properties.Count}'.", nameof(keyValues));
                }
                mergedValues[i] = currentKey[0];
            }
            return BuildSingleKeyPredicate<TEntity>(key.Properties[0], mergedValues);
        }

        // For a composite key, the per-key AND clauses are joined with OR. For example, keys [1,2]
        // and [3,4] give (A==1&&B==2)||(A==3&&B==4), and the tree grows with each key.
        ParameterExpression parameter = Expression.Parameter(typeof(TEntity), "entity");
        Expression? body = null;
        foreach (object[] currentKeyValues in keyValues)
        {
            Expression currentBody = BuildKeyPredicateExpression(key, parameter, currentKeyValues ?? throw new ArgumentException("Key values cannot be null.", nameof(keyValues)));
            body = body == null ? currentBody : Expression.OrElse(body, currentBody);
        }

        return Expression.Lambda<Func<TEntity, bool>>(body ?? Expression.Constant(false), parameter);
    }

    /// <summary>
    /// The values go into an array of the key's CLR type, e.g. Guid[], so that Contains&lt;T&gt;
    /// binds with T equal to the key type. Each element is type-checked first, so a null for a
    /// non-nullable key throws.
    /// </summary>
    private static Expression<Func<TEntity, bool>> BuildSingleKeyPredicate<TEntity>(IProperty keyProperty, IReadOnlyList<object> keyValues)
    {
        if (keyValues.Count == 0)
        {
            return entity => false;
        }

        Type keyType = keyProperty.ClrType;
        Array typedValues = Array.CreateInstance(keyType, keyValues.Count);
        for (int i = 0; i < keyValues.Count; i++)
        {
            typedValues.SetValue(EnsureValueAssignable(keyValues[i], keyType), i);
        }

        ParameterExpression parameter = Expression.Parameter(typeof(TEntity), "entity");
        Expression keyPropertyAccess = BuildKeyPropertyAccess(parameter, keyProperty);
        return Expression.Lambda<Func<TEntity, bool>>(
            Expression.Call(
                EnumerableContainsMethod.MakeGenericMethod(keyType),
                Expression.Constant(typedValues),
                keyPropertyAccess),
            parameter);
    }

    /// <summary>
    /// Picks the generic EF.Property&lt;T&gt;(object, string) definition. The caller closes it over
    /// the key type with MakeGenericMethod.
    /// </summary>
    private static MethodInfo ResolveEfPropertyMethod()
    {
        foreach (MethodInfo method in typeof(EF).GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            if (!method.IsGenericMethodDefinition || !string.Equals(method.Name, nameof(EF.Property), StringComparison.Ordinal))
            {
                continue;
            }

            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != 2 || parameters[0].ParameterType != typeof(object) || parameters[1].ParameterType != typeof(string))
            {
                continue;
            }

            return method;
        }

        throw new InvalidOperationException("EF.Property method was not found.");
    }

    /// <summary>
    /// Picks the two-parameter Contains&lt;T&gt;(IEnumerable&lt;T&gt;, T) by parameter count, which
    /// excludes the overload that takes a comparer.
    /// </summary>
    private static MethodInfo ResolveEnumerableContainsMethod()
    {
        foreach (MethodInfo method in typeof(Enumerable).GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            if (!method.IsGenericMethodDefinition || !string.Equals(method.Name, nameof(Enumerable.Contains), StringComparison.Ordinal))
            {
                continue;
            }

            if (method.GetParameters().Length != 2)
            {
                continue;
            }

            return method;
        }

        throw new InvalidOperationException("Enumerable.Contains method was not found.");
    }
}
