/*
 * Reads and writes properties through lambda expressions. Reading compiles and runs the lambda,
 * while writing needs a lambda whose body is a direct property access, such as x => x.Name, and
 * sets that property by reflection.
 */
using System.Linq.Expressions;

namespace Brabevik.FunFlows.Utils;

public class PropHelpers
{
	public static TProp GetProp<TObj,TProp>(TObj obj, Expression<Func<TObj, TProp>> accessor)
	{
		if (obj is null)
		{
			throw new ArgumentNullException(nameof(obj));
		}
		
		if (accessor is null)
		{
			throw new ArgumentNullException(nameof(accessor));
		}
		
		return accessor.Compile().Invoke(obj);
	}

	public static void SetProperty<TObj, TProp>(TObj obj, LambdaExpression accessor, TProp propValue)
	{
		// Fields are rejected, and so is a body like x => (object)x.Id, since the conversion wraps
		// the member access in another node.
		if (accessor.Body is MemberExpression memberExpression)
		{
			if (memberExpression.Member is System.Reflection.PropertyInfo prop)
			{
				prop.SetValue(obj, propValue);
			}
			else
			{
				throw new ArgumentException($"{accessor}不是一个属性表达式！");
			}
		}
		else
		{
			throw new ArgumentException($"{accessor}不是一个成员表达式！");
		}
	}

	public static void SetProp<TObj, TProp>(TObj obj, Expression<Func<TObj, TProp>> accessor, TProp propValue)
	{
		SetProperty(obj, accessor, propValue);
	}
}
