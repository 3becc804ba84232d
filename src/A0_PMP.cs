/*
 * Supplies the persistence mapper provider for the A0 app slot. The static constructor registers
 * the slot's EcoSpace type with the Eco handles before any instance is built. Each instance then
 * creates its sync handler and hands that type and the A0 database identity to the base class.
 * Instance delegates to the base class's generic GetInstance.
 */
using Eco.Persistence;
using System.ComponentModel;
using System.Data.Common;
using AppCompleteGenericCommon;

namespace AppCompleteGeneric
{
    public class A0_PMP : CommonPMPBaseForAppSlots
    {
        private Eco.Persistence.SyncHandler syncHandler1;
        private System.ComponentModel.Container components = null;

        public A0_PMP()
        {
            InitializeComponent();

            SetTypeAndIdentityAndInit(typeof(EcoSpaceGenericx.RunningModelEcoSpace_A0), MDriven.MDrivenServer.DatabaseIdentity.A0);
        }


        public static A0_PMP Instance
        {
            get
            {
                return A0_PMP.GetInstance<A0_PMP>();
            }
        }

        /// <summary>
        /// Runs once per process before the first use of A0_PMP, so the EcoSpace type is registered
        /// before any constructor call passes it to SetTypeAndIdentityAndInit.
        /// </summary>
        static A0_PMP()
        {
            Eco.Handles.EcoSpace.RegisterEcoSpaceType(typeof(EcoSpaceGenericx.RunningModelEcoSpace_A0));
        }

        private void InitializeComponent()
        {
            this.syncHandler1 = new Eco.Persistence.SyncHandler();
            // 
            // syncHandler1
            // 
            this.syncHandler1.HistoryLength = 10000;
        }



        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }


    }
}
