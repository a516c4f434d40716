-- ODOPM catalogue services (the U_ODOPM_In services, U_007_313_314, U_ODOPM_001): WSDL, producer on the source services,
-- the queue their results are kept in (the producer's system), and the config of each
UPDATE Service SET SpecWsdlUrl = 'wsdl/' || Code || '/' || Code || '.wsdl' WHERE Code IN (
    'U_007_301_302', 'U_007_303_304', 'U_007_305_306', 'U_003_322_323', 'U_007_315_316', 'U_ODOPM_383',
    'U_MKA_391', 'U_MKA_392', 'U_007_313_314');
INSERT INTO Service_User(ServiceID, UserID) SELECT Service.ID, Users.ID FROM Service, Users WHERE Users.Login = 'producer' AND Service.Code IN (
    'U_007_301_302', 'U_007_303_304', 'U_007_305_306', 'U_003_322_323', 'U_007_315_316', 'U_ODOPM_383',
    'U_MKA_391', 'U_MKA_392', 'U_007_313_314');
INSERT INTO Queue(ServiceID, SystemID) SELECT ID, 2 FROM Service WHERE Code IN (
    'U_007_301_302', 'U_007_303_304', 'U_007_305_306', 'U_003_322_323', 'U_007_315_316', 'U_ODOPM_383',
    'U_MKA_391', 'U_MKA_392', 'U_007_313_314');

UPDATE Service SET ServiceInfo = '<OdopmConfig>
  <OdopmEndpointAddress>http://odopm.example/ehd/services</OdopmEndpointAddress>
  <OdopmDictionaryEndpointAddress>http://odopm.example/ehd/dictionary</OdopmDictionaryEndpointAddress>
  <SigningServiceUrl>http://signing.example/sign</SigningServiceUrl>
  <VerifyingServiceUrl>http://signing.example/verify</VerifyingServiceUrl>
  <Username>odopm</Username>
  <Password>odopm</Password>
  <DictionaryCacheTimeout>PT10M</DictionaryCacheTimeout>
  <OdopmServiceTimeout>PT30S</OdopmServiceTimeout>
</OdopmConfig>' WHERE Code = 'U_ODOPM_001';

UPDATE Service SET ServiceInfo = '<U_007_313_314Config>
  <VID_PPT_DicId>1001</VID_PPT_DicId>
  <OdopmCatalogId>3130</OdopmCatalogId>
  <PptAct>getfile</PptAct>
  <PptUsr>ppt</PptUsr>
  <PptPwd>ppt</PptPwd>
  <PptEndpointAddress>http://ppt.example/files</PptEndpointAddress>
  <FileExtension>pdf</FileExtension>
  <system_object_id>3131</system_object_id>
  <UIDNFTN>3132</UIDNFTN>
  <DOC_NUM>3133</DOC_NUM>
  <DOC_DATE>3134</DOC_DATE>
  <NAME>3135</NAME>
  <VID_PPT>3136</VID_PPT>
  <VID_DOC>3137</VID_DOC>
  <FILE>3138</FILE>
</U_007_313_314Config>' WHERE Code = 'U_007_313_314';

UPDATE Service SET ServiceInfo = '<U_007_301_302Config>
  <FUNK_NAZ_DicId>1002</FUNK_NAZ_DicId>
  <AdmArea_DicId>1003</AdmArea_DicId>
  <District_DicId>1004</District_DicId>
  <OdopmCatalogId>3010</OdopmCatalogId>
  <system_object_id>3011</system_object_id>
  <UIDNFTN>3012</UIDNFTN>
  <NAME>3013</NAME>
  <FUNK_NAZ>3014</FUNK_NAZ>
  <ADRESS>3015</ADRESS>
  <AdmArea>3016</AdmArea>
  <District>3017</District>
  <DOC_NUM>3018</DOC_NUM>
  <DOC_DATE>3019</DOC_DATE>
  <ZAYAVITEL>3020</ZAYAVITEL>
</U_007_301_302Config>' WHERE Code = 'U_007_301_302';

UPDATE Service SET ServiceInfo = '<U_007_303_304Config>
  <AdmArea_DicId>1003</AdmArea_DicId>
  <District_DicId>1004</District_DicId>
  <STATUS_DicId>1005</STATUS_DicId>
  <OdopmCatalogId>3030</OdopmCatalogId>
  <system_object_id>3031</system_object_id>
  <UIDNFTN>3032</UIDNFTN>
  <DOC_NUM>3033</DOC_NUM>
  <DOC_DATE>3034</DOC_DATE>
  <Location>3035</Location>
  <ZAYAVITEL>3036</ZAYAVITEL>
  <AdmArea>3037</AdmArea>
  <District>3038</District>
  <STATUS>3039</STATUS>
</U_007_303_304Config>' WHERE Code = 'U_007_303_304';

UPDATE Service SET ServiceInfo = '<U_007_305_306Config>
  <AdmArea_DicId>1003</AdmArea_DicId>
  <District_DicId>1004</District_DicId>
  <FUNK_NAZ_DicId>1002</FUNK_NAZ_DicId>
  <OdopmCatalogId>3050</OdopmCatalogId>
  <system_object_id>3051</system_object_id>
  <UIDNFTN>3052</UIDNFTN>
  <DOC_NUM>3053</DOC_NUM>
  <DOC_DATE>3054</DOC_DATE>
  <NAME>3055</NAME>
  <Location>3056</Location>
  <Address>3057</Address>
  <AdmArea>3058</AdmArea>
  <District>3059</District>
  <FUNK_NAZ>3060</FUNK_NAZ>
  <ZAYAVITEL>3061</ZAYAVITEL>
</U_007_305_306Config>' WHERE Code = 'U_007_305_306';

UPDATE Service SET ServiceInfo = '<U_007_315_316Config>
  <AdmArea_DicId>1003</AdmArea_DicId>
  <District_DicId>1004</District_DicId>
  <OdopmCatalogId>3150</OdopmCatalogId>
  <PptAct>getfile</PptAct>
  <PptUsr>ppt</PptUsr>
  <PptPwd>ppt</PptPwd>
  <PptEndpointAddress>http://ppt.example/files</PptEndpointAddress>
  <FileExtension>pdf</FileExtension>
  <system_object_id>3151</system_object_id>
  <UIDNFTN>3152</UIDNFTN>
  <DOC_NUM>3153</DOC_NUM>
  <DOC_DATE>3154</DOC_DATE>
  <TIP_DOC>3155</TIP_DOC>
  <Location>3156</Location>
  <Address>3157</Address>
  <AdmArea>3158</AdmArea>
  <District>3159</District>
  <ZAYAVITEL>3160</ZAYAVITEL>
</U_007_315_316Config>' WHERE Code = 'U_007_315_316';

UPDATE Service SET ServiceInfo = '<U_003_322_323Config>
  <OdopmCatalogId>3220</OdopmCatalogId>
  <ID_DeveloperInfo>3221</ID_DeveloperInfo>
  <ID_Permission>3222</ID_Permission>
  <ID_PermissionFile>3223</ID_PermissionFile>
  <AdmArea_DicId>1003</AdmArea_DicId>
  <ConstructionWorkType_DicId>1006</ConstructionWorkType_DicId>
  <District_DicId>1004</District_DicId>
  <EntryAddReason_DicId>1007</EntryAddReason_DicId>
  <EntryDeleteReason_DicId>1008</EntryDeleteReason_DicId>
  <EntryState_DicId>1009</EntryState_DicId>
  <FunctionalForNG_DicId>1010</FunctionalForNG_DicId>
  <GPZUDocumentStatus_DicId>1011</GPZUDocumentStatus_DicId>
  <MainFunctional_DicId>1012</MainFunctional_DicId>
  <OrgForm_DicId>1013</OrgForm_DicId>
  <ObjectStatus_DicId>1014</ObjectStatus_DicId>
  <PermissionStatus_DicId>1015</PermissionStatus_DicId>
  <SourceOfFinance_DicId>1016</SourceOfFinance_DicId>
  <AdmArea>3224</AdmArea>
  <AreaCoordinates>3225</AreaCoordinates>
  <CadastralNumber>3226</CadastralNumber>
  <ChildEntries>3227</ChildEntries>
  <ConstructionWorkType>3228</ConstructionWorkType>
  <Coordinates>3229</Coordinates>
  <DevelopmentArea>3230</DevelopmentArea>
  <District>3231</District>
  <EntryAddReason>3232</EntryAddReason>
  <EntryDeleteReason>3233</EntryDeleteReason>
  <EntryModifyReason>3234</EntryModifyReason>
  <EntryState>3235</EntryState>
  <FloorsAmount>3236</FloorsAmount>
  <FunctionalForNG>3237</FunctionalForNG>
  <GPZUDocumentDate>3238</GPZUDocumentDate>
  <GPZUDocumentNumber>3239</GPZUDocumentNumber>
  <GPZUDocumentStatus>3240</GPZUDocumentStatus>
  <ID>3241</ID>
  <MainFunctional>3242</MainFunctional>
  <ObjectAddress>3243</ObjectAddress>
  <ObjectName>3244</ObjectName>
  <ObjectStatus>3245</ObjectStatus>
  <OrgForm>3246</OrgForm>
  <OrgName>3247</OrgName>
  <ParentEntries>3248</ParentEntries>
  <PermissionBeginDate>3249</PermissionBeginDate>
  <PermissionEndDate>3250</PermissionEndDate>
  <PermissionFile>3251</PermissionFile>
  <PermissionFileName>permission</PermissionFileName>
  <PermissionFileExtension>pdf</PermissionFileExtension>
  <PermissionNumber>3252</PermissionNumber>
  <PermissionStatus>3253</PermissionStatus>
  <SourceOfFinance>3254</SourceOfFinance>
  <system_global_object_id>3255</system_global_object_id>
  <system_object_id>3256</system_object_id>
</U_003_322_323Config>' WHERE Code = 'U_003_322_323';

UPDATE Service SET ServiceInfo = '<U_ODOPM_383Config>
  <OdopmCatalogId>3830</OdopmCatalogId>
  <system_object_id>3831</system_object_id>
  <ID>3832</ID>
  <RegisterNumber>3833</RegisterNumber>
  <CaseNumber>3834</CaseNumber>
  <ObjectLocation>3835</ObjectLocation>
  <ObjectName>3836</ObjectName>
  <Applicant>3837</Applicant>
  <ProjectOrganization>3838</ProjectOrganization>
  <ExaminationResult>3839</ExaminationResult>
</U_ODOPM_383Config>' WHERE Code = 'U_ODOPM_383';

UPDATE Service SET ServiceInfo = '<U_MKA_391Config>
  <OdopmCatalogId>3910</OdopmCatalogId>
  <system_object_id>3911</system_object_id>
  <ID>3912</ID>
  <DocNumber>3913</DocNumber>
  <DocDate>3914</DocDate>
  <DocTitle>3915</DocTitle>
  <Link>3916</Link>
  <AdmArea>3917</AdmArea>
  <AdmArea_DicId>1003</AdmArea_DicId>
  <Notes>3918</Notes>
</U_MKA_391Config>' WHERE Code = 'U_MKA_391';

UPDATE Service SET ServiceInfo = '<U_MKA_392Config>
  <OdopmCatalogId>3920</OdopmCatalogId>
  <system_object_id>3921</system_object_id>
  <ID>3922</ID>
  <DocumentNumber>3923</DocumentNumber>
  <Name>3924</Name>
  <Type>3925</Type>
  <RegistrationNumber>3926</RegistrationNumber>
  <DateOfRegistration>3927</DateOfRegistration>
</U_MKA_392Config>' WHERE Code = 'U_MKA_392';
