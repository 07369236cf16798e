/*
 * Keeps one step object per definition id, instance id and step id. Repeated ResolveFun calls for
 * the same triple return the same object, so property values set during execute are still there on
 * resume. New objects come from the kind mapper and ActivatorUtilities using the flow's service
 * provider. The Clear methods drop whole levels of the cache; the next ResolveFun then builds
 * fresh objects.
 */
namespace Brabevik.FunFlows.Funs;
using Brabevik.FunFlows.Definitions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Brabevik.FunFlows.Utils;
using Microsoft.Extensions.DependencyInjection;

/**
 * 进程性缓存IFun实例(按FlowInstance.Id段落缓存)
 */
public class MemoryCachedFunResolver : IFunResolver, IMemoryCachedFunResolver
{
    private readonly IFunKindMapper _funKindMapper;
    /// <summary>
    /// The plain Dictionary instances are read and written only under a lock on _cache, so
    /// concurrent ResolveFun calls on one resolver share one step object per step id.
    /// </summary>
    private Dictionary<string, Dictionary<string, Dictionary<string, IFun>>> _cache = new Dictionary<string, Dictionary<string, Dictionary<string, IFun>>>();
    
    public MemoryCachedFunResolver(IFunKindMapper funKindMapper)
    {
        _funKindMapper = funKindMapper;
        _cache = new Dictionary<string, Dictionary<string, Dictionary<string, IFun>>>();
    }

    /// <summary>
    /// Read-only lookup: returns null at whichever level is missing and never creates an entry.
    /// </summary>
    public IFun GetExistingFun(string definitionId, string instanceId, string funId){
        lock(_cache){
            if(!_cache.TryGetValue(definitionId, out var byInstance)){
                return null;
            }
            if(!byInstance.TryGetValue(instanceId, out var byFunId)){
                return null;
            }

            if(!byFunId.TryGetValue(funId, out var fun)){
                return null;
            }

            return fun;
        }
    }

    /// <summary>
    /// Creates the definition and instance levels on first use, so an object can be stored for any
    /// triple.
    /// </summary>
    public IFun ResolveFun(FunExecutionContext ctx, FunDescriptor descriptor){
        lock(_cache){
            var definitionId = ctx.Definition.Id;
            var instanceId = ctx.Instance.Id;
            if(!_cache.TryGetValue(definitionId, out var byInstance)){
                byInstance = new Dictionary<string, Dictionary<string, IFun>>();
                _cache[definitionId] = byInstance;
            }
            if(!byInstance.TryGetValue(instanceId, out var byFunId)){
                byFunId = new Dictionary<string, IFun>();
                byInstance[instanceId] = byFunId;
            }

            if(!byFunId.TryGetValue(descriptor.FunIdentifier, out var existingFun)){
                var clrType = _funKindMapper.MapFunKindToClrType(descriptor.FunKind);
                // If the mapped type does not implement IFun, the call throws and nothing is
                // stored, so a later call tries again.
                existingFun = ActivatorUtilities.CreateInstance(ctx.FlowExecutionContext.ServiceProvider, clrType) as IFun
                    ?? throw new Exception($"{descriptor.FunKind}所映射成的类型{clrType}无法转成{nameof(IFun)}!");
                byFunId[descriptor.FunIdentifier] = existingFun;
            }

            return existingFun;
        }
    }

    public void Clear(){
        lock(_cache){
            _cache.Clear();
        }
    }

    /// <summary>
    /// Returns false when the definition had no entry.
    /// </summary>
    public bool ClearByDefinition(string definitionId){
        lock(_cache){
            return _cache.Remove(definitionId);
        }
    }

    /// <summary>
    /// Drops only that instance's objects; the definition entry stays even if it is now empty.
    /// </summary>
    public bool ClearByInstance(string definitionId, string instanceId){
        lock(_cache){
            if(!_cache.TryGetValue(definitionId, out var byInstance)){
                return false;
            }
            return byInstance.Remove(instanceId);
        }
    }
}
