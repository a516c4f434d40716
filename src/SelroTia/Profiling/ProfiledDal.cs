/*
 * Wraps another IDal and passes each call on unchanged, timing it as a named MiniProfiler step.
 * The constructor stores the inner instance and its runtime class name once. Each method then
 * opens a step labelled with that name plus the method name. It calls the same method on the inner
 * instance with the same arguments and returns the result from inside the step, so the timing
 * covers the whole call. Step labels carry no argument values, so logins and hashes passed to the
 * authorization methods never reach the profiler output.
 */
using System;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using StackExchange.Profiling;

namespace SelroTia.Profiling
{
    /// <summary>
    /// Calls made through this class behave as calls to the inner IDal, exceptions included. A
    /// thrown exception leaves the step's using block, which closes the step before the exception
    /// reaches the caller.
    /// </summary>
    public class ProfiledDal : IDal
    {
        private readonly IDal _wrapped;
        /// <summary>
        /// This is the runtime class name of the inner instance, not the interface name. For an
        /// inner class named PgDal, a step reads "PgDal.GetDocument".
        /// </summary>
        private readonly string _wrappedType;

        public ProfiledDal(IDal wrapped)
        {
            // A null inner instance is rejected here, so no method has to check for it later.
            if (wrapped == null)
            {
                throw new ArgumentNullException(nameof(wrapped));
            }
            _wrapped = wrapped;
            // The name is read once at construction rather than on every call, so building each
            // step label costs only the string interpolation.
            _wrappedType = wrapped.GetType().Name;
        }

        public long AddAsurMessage(AsurMessage asurMessage)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.AddAsurMessage"))
            {
                return _wrapped.AddAsurMessage(asurMessage);
            }
        }

        public int AddAsyncRequest(AsyncRequest asyncRequest)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.AddAsyncRequest"))
            {
                return _wrapped.AddAsyncRequest(asyncRequest);
            }
        }

        public int AddDocument(string requestId, Document document)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.AddDocument"))
            {
                return _wrapped.AddDocument(requestId, document);
            }
        }

        public User AuthorizeByLoginAndPasswordHash(int serviceId, string login, string PasswordMd5)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.AuthorizeByLoginAndPasswordHash"))
            {
                return _wrapped.AuthorizeByLoginAndPasswordHash(serviceId, login, PasswordMd5);
            }
        }

        /// <summary>
        /// certificateHashes is already a string[], so passing it on hands the inner method the
        /// same array rather than wrapping it in a new one.
        /// </summary>
        public User AuthorizeByOuterLoginAndCertificateHash(int serviceId, string outerLogin, params string[] certificateHashes)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.AuthorizeByOuterLoginAndCertificateHash"))
            {
                return _wrapped.AuthorizeByOuterLoginAndCertificateHash(serviceId, outerLogin, certificateHashes);
            }
        }

        public int? DequeueDocument(int userId, short serviceId, string confirmationId)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.DequeueDocument"))
            {
                return _wrapped.DequeueDocument(userId, serviceId, confirmationId);
            }
        }

        public int EnqueueDocument(int documentId, int serviceId, int? userId)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.EnqueueDocument"))
            {
                return _wrapped.EnqueueDocument(documentId, serviceId, userId);
            }
        }

        public long GenerateAsurServiceNumberForService(string fromOrgCode, string toOrgCode, string systemCode)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.GenerateAsurServiceNumberForService"))
            {
                return _wrapped.GenerateAsurServiceNumberForService(fromOrgCode, toOrgCode, systemCode);
            }
        }

        public AsurMessage GetAsurMessage(string outerMessageId)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.GetAsurMessage"))
            {
                return _wrapped.GetAsurMessage(outerMessageId);
            }
        }

        /// <summary>
        /// Each optional argument is passed on explicitly, so the inner implementation's own
        /// default values never take effect. Callers that omit arguments through this class get
        /// null; callers going through the IDal interface get whatever defaults that interface
        /// declares.
        /// </summary>
        public AsyncRequest GetAsyncRequest(long? asyncRequestId = null, string outerRequestId = null, string messageId = null)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.GetAsyncRequest"))
            {
                return _wrapped.GetAsyncRequest(asyncRequestId, outerRequestId, messageId);
            }
        }

        public Document GetDocument(int? documentId = null, string confirmUid = null)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.GetDocument"))
            {
                return _wrapped.GetDocument(documentId, confirmUid);
            }
        }

        public string GetServiceConfig(string code)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.GetServiceConfig"))
            {
                return _wrapped.GetServiceConfig(code);
            }
        }

        public short GetServiceIdByCode(string code)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.GetServiceIdByCode"))
            {
                return _wrapped.GetServiceIdByCode(code);
            }
        }

        public string GetServiceWsdlUrl(string code)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.GetServiceWsdlUrl"))
            {
                return _wrapped.GetServiceWsdlUrl(code);
            }
        }

        public string GetXsdSchemaByUrl(string specXsdUrl)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.GetXsdSchemaByUrl"))
            {
                return _wrapped.GetXsdSchemaByUrl(specXsdUrl);
            }
        }

        public Document PeekDocument(int userId, short serviceId, int? documentId = null, bool onlyNotPeekedBefore = true)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.PeekDocument"))
            {
                return _wrapped.PeekDocument(userId, serviceId, documentId, onlyNotPeekedBefore);
            }
        }

        /// <summary>
        /// There is no result to return, so the step simply ends when the inner update returns or
        /// throws.
        /// </summary>
        public void UpdateAsyncRequest(AsyncRequest asyncRequest)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.UpdateAsyncRequest"))
            {
                _wrapped.UpdateAsyncRequest(asyncRequest);
            }
        }
    }
}
