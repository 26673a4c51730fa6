/*
 * Base for annotation creators. A subclass calls GetCRMCredentials, and the handler of
 * OnGetCRMCredentials fills in or cancels the CRMAuthData it is given. The subclass then reads
 * that data back.
 */
using System;

namespace CRMAnnotationBase
{
    public delegate void GetCRMCredentialsEvent(CRMAuthData udata);

    public class CRMAuthData
    {
        public bool savedCredentialsAllowed, domainRequired, requestCanceledByUser;
        public string userDomain, userName, userPass;
    }

    public abstract class AnnotationBase
    {
        public event GetCRMCredentialsEvent OnGetCRMCredentials;

        protected void GetCRMCredentials(CRMAuthData udata)
        {
            // With no handler attached, the data is left as it was.
            OnGetCRMCredentials?.Invoke(udata);
        }

        public abstract string CreateAnnotation(string serverURL1, string serverURL2, string orgName, string fileName, string entity, Guid entityID);
    }
}
