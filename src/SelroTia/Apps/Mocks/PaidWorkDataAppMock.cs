/*
 * Implements IPaidWorkDataApp by handing back one constant SOAP envelope from GetDocuments,
 * without any network call. The URL, timeout, retry count, request body and log context are all
 * ignored, so every call yields the same two TITUL records.
 */
using SelroTia.Apps.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelroTia.Apps.Mocks
{
    public class PaidWorkDataAppMock : IPaidWorkDataApp
    {
        /// <summary>
        /// The returned task is already complete, so awaiting it never yields, and requestTimeout
        /// and tryCount have no effect.
        /// </summary>
        public Task<string> GetDocuments(string url, TimeSpan requestTimeout, int tryCount, string requestBody, IDictionary<string, object> logContext)
        {
            // In this verbatim string, quotes are doubled and the line breaks and indentation are
            // kept as written. The single LIST_SECTION holds two TITUL entries with empty NAME
            // elements: the first has one TITUL_KBK row and the second has two, so consumers meet
            // both a one-row and a multi-row case.
            var result = @"<S:Envelope xmlns:S=""http://schemas.xmlsoap.org/soap/envelope/"">
   <S:Body>
      <ns2:responsePaidWorkData xmlns:ns2=""http://ws.paidwork.example"">
         <LIST_HEADER>
            <TITLE>Данные по титульным спискам для ЕИСИО</TITLE>
            <DATE_BEGIN>2019-01-01</DATE_BEGIN>
            <DATE_END>2019-02-25</DATE_END>
            <LIST_SECTION>
               <TITUL>
                  <NUMBER_TIT>701907</NUMBER_TIT>
                  <YEAR_TIT>2019</YEAR_TIT>
                  <NAME/>
                  <TITULS_KBK>
                     <TITUL_KBK>
                        <KBK_TIT>806.0409.01Д0100000.414.310.10.45000</KBK_TIT>
                        <SUMMA_KBK_TIT>0.0</SUMMA_KBK_TIT>
                        <SUMMA_PAY>0.0</SUMMA_PAY>
                     </TITUL_KBK>
                  </TITULS_KBK>
               </TITUL>
               <TITUL>
                  <NUMBER_TIT>700201</NUMBER_TIT>
                  <YEAR_TIT>2019</YEAR_TIT>
                  <NAME/>
                  <TITULS_KBK>
                     <TITUL_KBK>
                        <KBK_TIT>806.0408.01А0100000.466.530.10.45000</KBK_TIT>
                        <SUMMA_KBK_TIT>5700000.0</SUMMA_KBK_TIT>
                        <SUMMA_PAY>0.0</SUMMA_PAY>
                     </TITUL_KBK>
                     <TITUL_KBK>
                        <KBK_TIT>806.0409.01Д0100000.414.310.10.45000</KBK_TIT>
                        <SUMMA_KBK_TIT>0.0</SUMMA_KBK_TIT>
                        <SUMMA_PAY>0.0</SUMMA_PAY>
                     </TITUL_KBK>
                  </TITULS_KBK>
               </TITUL>
            </LIST_SECTION>
         </LIST_HEADER>
      </ns2:responsePaidWorkData>
   </S:Body>
</S:Envelope>";

            return Task.FromResult(result);
        }
    }
}
