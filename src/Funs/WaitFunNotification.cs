/*
 * Message published by wait steps, reporting which conditions a step expects and which it has
 * received so far.
 */
using System.Collections.Generic;
using MediatR;

namespace Brabevik.FunFlows.Funs
{
    public class WaitFunNotification : INotification
    {
        public IList<string> ExpectedConditions {get;set;} = new List<string>();
        public string FunId {get;set;} = null!;
        public string SignalName {get;set;} = null!;
        /// <summary>
        /// Stays null unless a publisher sets it; WaitAnyFun always sets it, to an empty list on
        /// suspend.
        /// </summary>
        public IList<string> CurrentConditions {get;set;} = null!;
    }
}
