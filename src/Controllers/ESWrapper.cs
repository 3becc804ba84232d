/*
 * Gives the MVC layer a way to borrow and return admin EcoSpaces. Each borrow wraps a newly
 * borrowed admin EcoSpace in an ESWrapper, and each return unwraps it and passes it back.
 */
using TurnkeyInterfaces.core;

namespace AppCompleteGeneric.Controllers {
    public class ESWrapper:Eco.MVC.IEcoSpaceCacheWrapper {
        public Eco.Handles.DefaultEcoSpace EcoSpace {
            get;
            set;
        }

    }


    /// <summary>
    /// BorrowAgain ignores the wrapper it is given and borrows a fresh EcoSpace, just as
    /// BorrowEcoSpace does for any request.
    /// </summary>
    public class TheAdminEcoSpaceProvider:Eco.MVC.IEcoSpaceCacheProvider {

        #region IEcoSpaceCacheProvider Members

        public Eco.MVC.IEcoSpaceCacheWrapper BorrowAgain(Eco.MVC.IEcoSpaceCacheWrapper ecoSpaceWrapperInterface) {
            return new ESWrapper() { EcoSpace=AppCompleteGeneric.AppCompleteAdminEcoSpace.Borrow(true) };
        }

        public Eco.MVC.IEcoSpaceCacheWrapper BorrowEcoSpace(Eco.MVC.EcoSpaceRequestInfo requestInfo) {
            return new ESWrapper() { EcoSpace = AppCompleteGeneric.AppCompleteAdminEcoSpace.Borrow(true) };
        }

        public void ReturnEcoSpace(Eco.MVC.IEcoSpaceCacheWrapper ecoSpaceWrapperInterface) {
            // The as cast passes null to BorrowedReturn when the wrapped EcoSpace is not an
            // AppCompleteAdminEcoSpace.
            AppCompleteGeneric.AppCompleteAdminEcoSpace.BorrowedReturn(ecoSpaceWrapperInterface.EcoSpace as AppCompleteGeneric.AppCompleteAdminEcoSpace);
        }

        #endregion

    }

}
