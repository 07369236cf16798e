/*
 * Adds to IFunResolver a lookup of existing funs by definition, instance and fun id, plus
 * clearing.
 */
namespace Brabevik.FunFlows.Funs;
public interface IMemoryCachedFunResolver : IFunResolver
{
   IFun? GetExistingFun(string definitionId, string instanceId, string funId);
   void Clear();
   bool ClearByDefinition(string definitionId);
   bool ClearByInstance(string definitionId, string instanceId);
}
