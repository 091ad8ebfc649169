/*
 * Binds a .NET event to a VM method named by an object ID and a method ID. AttachWL stores the
 * IDs, and AddHandlerToEvent hooks the delegate from GetDelegate onto a named event. When the
 * event fires, ExecuteDelegateEvents pushes the sender and the arguments through CClasseWDL's call
 * frame, and RunDelegate then runs the VM method.
 */
namespace WL
{
    using System;
    using System.Reflection;

    public class CWDDelegateWL
    {
        public void AttachWL(IntPtr nObjectID, IntPtr nMethodID)
        {
            this.m_nObjectID = nObjectID;
            this.m_nMethodID = nMethodID;
        }

        /// <summary>
        /// Does nothing when no public event named sEvent exists or when GetDelegate returns null,
        /// which the base class always does.
        /// </summary>
        public void AddHandlerToEvent(object EventSource, string sEvent)
        {
            EventInfo eventInfo;
            var type = EventSource.GetType();
            if (type != null)
            {
                eventInfo = type.GetEvent(sEvent);
                if (eventInfo != null)
                {
                    var @delegate = GetDelegate();
                    if (@delegate != null)
                    {
                        eventInfo.AddEventHandler(EventSource, (Delegate)@delegate);
                    }
                }
            }
        }

        public virtual object GetDelegate()
        {
            return null;
        }

        static CWDDelegateWL()
        {
            CModuleInit.CheckInit();
        }

        protected void PrepareAppel(int nNbrParam)
        {
            CClasseWDL.PrepareAppel();
        }

        protected void AddParam(object oVal)
        {
            CClasseWDL.AddParam(oVal);
        }

        /// <summary>
        /// On a zero result the VM error is thrown before TermineAppel runs. Otherwise the return
        /// value is read as pType and the call state is cleared.
        /// </summary>
        protected unsafe object ExecuteDelegate(Type pType)
        {
            if (Module1.RunDelegate(Module1.gpclAccesVM, (ulong)this.m_nObjectID.ToInt64(), (ulong)this.m_nMethodID.ToInt64()) == 0)
            {
                CClasseWDL.xThrowVMError();
            }
            var result = CClasseWDL.pGetReturnedValue(pType);
            CClasseWDL.TermineAppel();
            return result;
        }

        protected void ExecuteDelegateEvents(object src, EventArgs args)
        {
            PrepareAppel(2);
            AddParam(src);
            AddParam(args);
            ExecuteDelegate(null);
        }

        private IntPtr m_nObjectID;
        private IntPtr m_nMethodID;
    }
}
