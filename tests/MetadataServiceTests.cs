/*
 * Exercises the metadata service end to end against a logged-in test session. Forms are built with
 * the Forms helper, saved, and read back through the service's load, list, lookup and catalogue
 * calls, while other rows are seeded straight into the metadata tables with SQL. Each test shares
 * only its session and the service bound to it, and xUnit builds a new class instance for each
 * test. Some saves go through session.Call with a service path and typed arguments rather than the
 * direct method, so the remote call route is covered as well. A test that changes a saved form
 * must save it again before later calls see the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.BarElement;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.SystemElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.ServiceFacade.ServicesStub.Metadata;
using Xunit;

namespace Tests
{
    public class MetadataServiceTests
    {
        /// <summary>
        /// Logged in during field initialisation, so the session is ready before the constructor
        /// runs.
        /// </summary>
        private readonly Session session = new Session().LogIn();
        private readonly MetadataService service;

        public MetadataServiceTests()
        {
            // Built here because a field initialiser cannot read the instance field session; the
            // service is bound to that session's context.
            service = new MetadataService(session.KDContext);
        }

        /// <summary>
        /// Creates a form whose table name is T_ plus the id, with one field per "Key:FIELDNAME"
        /// spec. It saves the form and returns it so the test can change it and save again. For
        /// example, SaveForm("SAL_ORDER", "Number:FBILLNO") gives table T_SAL_ORDER and a field
        /// keyed Number with field name FBILLNO, which loads back under entity FBillHead.
        /// </summary>
        private FormMetadata SaveForm(string id, params string[] fields)
        {
            FormMetadata form = Forms.Make(id, "T_" + id, fields);
            service.Save(form);
            return form;
        }

        [Fact]
        public void Saved_metadata_loads_back_with_a_new_version_and_is_deleted_by_its_isv()
        {
            FormMetadata form = SaveForm("SAL_ORDER", "Number:FBILLNO");
            // The ISV id is set only after the first save, so it reaches storage through the
            // second save below.
            form.IsvId = "ISV1";
            // Taken before the second save and compared after it, to show that saving again yields
            // a different version string.
            string first = service.GetFormMetaDataVerion("SAL_ORDER");
            // Saves through the remote call path with typed arguments instead of the direct
            // method.
            session.Call("Metadata.MetadataService.Save", Session.Typed(form));

            Assert.NotEqual(first, service.GetFormMetaDataVerion("SAL_ORDER"));
            Assert.Equal("FBILLNO", ((FormMetadata)service.Load("SAL_ORDER")).BusinessInfo.GetEntity("FBillHead").Fields.Single().FieldName);
            // A different ISV may not edit the form that ISV1 now owns.
            Assert.False(service.CanEdit("SAL_ORDER", new ISV { Id = "ISV2" }));
            // Deleting without an ISV fails with the platform exception, while the owning ISV's
            // delete on the next line succeeds.
            Assert.Throws<Kingdee.BOS.KDException>(() => service.Delete("SAL_ORDER", null));
            service.Delete("SAL_ORDER", new ISV { Id = "ISV1" });
            Assert.False(service.IsIsExistMetaObjectType("SAL_ORDER"));
        }

        [Fact]
        public void Domain_model_lists_full_and_slim()
        {
            // Seeds two domain models, the second with null icon and designer columns, and one
            // element group for model 100.
            session.Sql("INSERT INTO T_META_DOMAINMODEL VALUES (100, 'Bill', 'bill.png', 'BillDesigner'), (200, 'List', NULL, NULL)",
                "INSERT INTO T_META_ELEMENTGROUP VALUES (100, 18, 'Variables')");

            // The full list returns both ids in the order 100, 200.
            Assert.Equal(new[] { 100, 200 }, service.GetDomainModelList().Select(m => m.Id));
            // Only the requested id comes back, with its element groups filled in.
            Assert.Equal("Variables", service.GetDomainModeList(new List<int> { 100 }).Single().ElementGroups.Single().Name);
            Assert.Equal("List", service.GetDomainModelListExt(new List<int> { 200 }).Single().Name);
            // Read through dynamic, so a missing DesignerClass member would fail at run time
            // rather than at compile time.
            dynamic slim = service.GetSimpleDomainModelList(new List<int> { 100 }).Single();
            Assert.Equal("BillDesigner", (string)slim.DesignerClass);
        }

        [Fact]
        public void The_clients_ui_metadata_for_the_bill_the_mobile_preview_and_the_list()
        {
            // Number and Date come from SaveForm. A child entity FEntity, whose ParentKey is
            // FBillHead, is then added and the form saved again so the UI calls see both entities.
            FormMetadata form = SaveForm("SAL_ORDER", "Number:FBILLNO", "Date:FDATE");
            form.BusinessInfo.Entities.Add(new Entity { Key = "FEntity", TableName = "T_SAL_ORDERENTRY", ParentKey = "FBillHead", Fields = { new Field { Key = "Qty", FieldName = "FQTY" } } });
            service.Save(form);

            JSONObject bill = service.GetUIMetadata("SAL_ORDER");
            JSONObject mobile = service.GetMobUIMetadata4Preview("SAL_ORDER");
            JSONObject list = service.GetListUIMetadata("SAL_ORDER");

            // Entities appear in declaration order, header first.
            Assert.Equal(new[] { "FBillHead", "FEntity" }, ((JSONArray)bill["Entities"]).Cast<JSONObject>().Select(e => e["Key"]));
            // The mobile preview flattens the controls of both entities: the header fields, then
            // the entry field Qty.
            Assert.Equal(new[] { "Number", "Date", "Qty" }, ((JSONArray)mobile["Controls"]).Cast<JSONObject>().Select(e => e["Key"]));
            // List columns hold only the header fields; the entry field Qty is absent.
            Assert.Equal(new[] { "Number", "Date" }, ((JSONArray)list["Columns"]).Cast<JSONObject>().Select(e => e["Key"]));
            // Clearing the session's application context after the service was built makes the
            // next call fail with the exact message "{ctx == null}". The context is therefore
            // checked on each call, not only at construction.
            session.Service.AppContext = null;
            Assert.Equal("{ctx == null}", Assert.Throws<Exception>(() => service.GetUIMetadata("SAL_ORDER")).Message);
        }

        [Fact]
        public void Catalogue_lists_of_top_classes_subsystems_packages_and_service_types()
        {
            // Top classes are inserted out of order, with a sort number in the third column. The
            // package id P'1 carries a quote, which is doubled inside the SQL literal.
            session.Sql("INSERT INTO T_META_TOPCLASS VALUES ('T2', 'SCM', 2), ('T1', 'FIN', 1), ('T3', 'HR', 3)",
                "INSERT INTO T_META_SUBSYSTEM VALUES ('SAL', 'T2'), ('GL', 'T1')", "INSERT INTO T_BOS_CUSTOMPACKAGE VALUES ('P''1', 'Own', 'ISV1'), ('P2', 'Other', NULL)",
                "INSERT INTO T_META_FORMBUSINESSSERVICETYPE VALUES ('S1', 'Save')", "INSERT INTO T_META_FORMENUM VALUES ('E1', 'Colour')");

            // Returned by the sort number 1, 2, 3, not in insertion or alphabetical order.
            Assert.Equal(new object[] { "FIN", "SCM", "HR" }, service.GetTopClasses().Select(t => t["Number"]));
            // GL sorts before SAL both by id and by its top class's sort number, so this assertion
            // does not tell those two orders apart.
            Assert.Equal(new object[] { "GL", "SAL" }, service.GetSubSystems().Select(t => t["Id"]));
            // The single subsystem row is read by column name, giving its top class id T2.
            Assert.Equal("T2", service.GetSubSystemByID("SAL")["FTOPCLASSID"]);
            Assert.Equal(2, service.GetPackages().Length);
            // Looking up the raw id P'1 finds the row, so the list lookup must cope with a quote
            // inside an id.
            Assert.Equal(new object[] { "Own" }, service.GetPackagesByList(new List<string> { "P'1" }).Select(p => p["Name"]));
            Assert.Equal("Save", service.GetFormBusinessServiceTypes(new List<int> { 9 }).Single()["Name"]);
            Assert.Equal("Colour", service.GetEnumObjectList().Single()["FNAME"]);
        }

        [Fact]
        public void Object_types_by_subsystem_model_type_and_template()
        {
            // Four object types: A and B in SAL, C in PUR, and Z in subsystem '0'. Only B and C
            // are templates. The column name FISTEMPALTE is used as it stands.
            session.Sql("INSERT INTO T_META_OBJECTTYPE (FID, FSUBSYSID, FMODELTYPEID, FISTEMPALTE) VALUES ('A', 'SAL', 100, 0), ('B', 'SAL', 200, 1), ('C', 'PUR', 100, 1), ('Z', '0', 300, 0)");
            // Joins the ids of the returned rows with commas for compact asserts.
            string Ids(Kingdee.BOS.Orm.DataEntity.DynamicObject[] objects) => string.Join(",", objects.Select(o => o["Id"]));

            // Filtering by SAL returns A and B plus Z, so rows of subsystem '0' also come back for
            // SAL. The false flag keeps the template B.
            Assert.Equal("A,B,Z", Ids(service.GetObjectTypes(new List<string> { "SAL" }, null, false)));
            // With no subsystem filter and model type 100, the list starts with A followed by an
            // id beginning BOS_. The next line shows it ends with C; the ids in between are not
            // pinned.
            Assert.StartsWith("A,BOS_", Ids(service.GetObjectTypes(null, new List<int> { 100 }, false)));
            Assert.EndsWith(",C", Ids(service.GetObjectTypes(null, new List<int> { 100 }, false)));
            // With the template flag set, only B survives among SAL's rows for model types 100 and
            // 200, because A is not a template and Z is model type 300.
            Assert.Equal("B", Ids(service.GetObjectTypes(new List<string> { "SAL" }, new List<int> { 100, 200 }, true)));
            // An empty subsystem list returns nothing, unlike null. If it meant no filter, B and C
            // would match the template flag.
            Assert.Empty(service.GetObjectTypes(new List<string>(), null, true));
        }

        [Fact]
        public void Loading_a_layout_view_merged_extensions_the_base_object_a_model_type_and_for_deployment()
        {
            // A material form with model type 400 and two layouts, then an extension form on the
            // same table whose BaseObjectId points back to it.
            FormMetadata form = Forms.Make("BD_MATERIAL", "T_BD_MATERIAL", "Number:FNUMBER");
            form.ModelTypeId = 400;
            form.Layouts.Add(new LayoutInfo { Id = "L1" });
            form.Layouts.Add(new LayoutInfo { Id = "L2" });
            service.Save(form);
            FormMetadata extension = Forms.Make("BD_MATERIAL_EXT", "T_BD_MATERIAL", "Colour:FCOLOUR");
            extension.BaseObjectId = "BD_MATERIAL";
            extension.IsExtension = true;
            service.Save(extension);

            // Loading a layout view keeps only the requested layout L2.
            Assert.Equal(new[] { "L2" }, ((FormMetadata)service.LoadLayoutView("BD_MATERIAL", "L2")).Layouts.Select(l => l.Id));
            // Merging puts the base fields first and the extension's Colour after them, in one
            // entity.
            Assert.Equal(new[] { "Number", "Colour" }, ((FormMetadata)service.Merge("BD_MATERIAL", new[] { "BD_MATERIAL_EXT" })).BusinessInfo.Entities.Single().Fields.Select(f => f.Key));
            Assert.Equal(new[] { "BD_MATERIAL_EXT" }, service.GetExtendObjectTypeId("BD_MATERIAL"));
            // With true, the base object loads with its extension merged, giving two fields;
            // without the flag, as on the next line, it has only its own field.
            Assert.Equal(2, ((FormMetadata)service.LoadBaseObjectMetaData("BD_MATERIAL", true)).BusinessInfo.Entities.Single().Fields.Count);
            Assert.Single(((FormMetadata)service.LoadBaseObjectMetaData("BD_MATERIAL")).BusinessInfo.Entities.Single().Fields);
            // Loading by model type matches only the form's own type 400.
            Assert.NotNull(service.LoadByModelTypeId("BD_MATERIAL", 400));
            Assert.Null(service.LoadByModelTypeId("BD_MATERIAL", 100));
            // The deployment metadata's kernel XML mentions the field name FNUMBER.
            Assert.Contains("FNUMBER", service.LoadDeployMeta(400, "BD_MATERIAL").KernelXml);
        }

        [Fact]
        public void A_form_template_is_a_copy_of_its_model_types_template_owned_by_the_isv()
        {
            // A template form saved under model type 100, then marked as a template by updating
            // its object type row.
            FormMetadata template = Forms.Make("TPL_BILL", "T_TPL", "Number:FBILLNO");
            template.ModelTypeId = 100;
            service.Save(template);
            session.Sql("UPDATE T_META_OBJECTTYPE SET FISTEMPALTE=1 WHERE FID='TPL_BILL'");

            // Copying the template for ISV1 gives a new id prefixed ISV1_, ownership by ISV1, and
            // the template's field.
            FormMetadata bill = service.CreateFormTemplateWithISV(100, new ISV { Id = "ISV1" });
            // Model type 999 has no template, so an empty form carrying only that model type comes
            // back.
            FormMetadata empty = service.CreateFormTemplate(999);

            Assert.StartsWith("ISV1_", bill.Id);
            Assert.Equal("ISV1", bill.IsvId);
            Assert.Equal("FBILLNO", bill.BusinessInfo.Entities.Single().Fields.Single().FieldName);
            Assert.Equal(999, empty.ModelTypeId);
            Assert.Null(empty.IsvId);
            Assert.Empty(empty.BusinessInfo.Entities);
        }

        [Fact]
        public void Saving_for_the_ide_respects_check_outs_and_lookup_classes_list_their_objects()
        {
            // BD_UNIT is checked out by another user through the script service before the IDE
            // save is tried.
            FormMetadata form = SaveForm("BD_UNIT", "Number:FNUMBER");
            new SQLScriptService(session.KDContext).CheckOutBusinessObject("BD_UNIT", "bob");

            // The IDE save through the remote call path reports failure in its Successful flag for
            // the checked-out form instead of throwing.
            Assert.False((bool)session.Call("Metadata.MetadataService.SaveForIDE", Session.Typed(form))["Successful"]);
            // BD_SIZE is saved by SaveForm and is not checked out, so it saves through the IDE
            // path.
            Assert.True((bool)session.Call("Metadata.MetadataService.SaveForIDE", Session.Typed(SaveForm("BD_SIZE", "Number:FNUMBER")))["Successful"]);

            // Assigns BD_UNIT to lookup class UNITS. The filter then finds only that form, and an
            // unknown class finds nothing.
            session.Call("Metadata.MetadataService.SaveLookupclass", Session.Typed(form), "UNITS");
            Assert.Equal(new[] { "BD_UNIT" }, service.GetLookupObjects(new LookUpObjectFilter { LookupClassId = "UNITS" }).Select(o => o.Id));
            Assert.Empty(service.GetLookupObjects(new LookUpObjectFilter { LookupClassId = "OTHER" }));
        }

        [Fact]
        public void Whether_an_object_exists_has_subclasses_or_is_referenced()
        {
            FormMetadata unit = SaveForm("BD_UNIT", "Number:FNUMBER");
            unit.ModelTypeId = 400;
            // Saved again with model type 400 so that existence can be checked per model type.
            service.Save(unit);
            // Material's field looks up BD_UNIT, and the form also names BD_UNIT as its base
            // object. This gives the unit both a reference and a subclass.
            FormMetadata material = Forms.Make("BD_MATERIAL", "T_BD_MATERIAL", "Unit:FUNITID");
            material.BusinessInfo.Entities[0].Fields[0].LookupObject = "BD_UNIT";
            material.BaseObjectId = "BD_UNIT";
            service.Save(material);

            // Existence is checked on id and model type together.
            Assert.True(service.IsExistMetaObjectType("BD_UNIT", 400));
            Assert.False(service.IsExistMetaObjectType("BD_UNIT", 100));
            // BD_UNIT has a subclass because material's BaseObjectId names it; material itself has
            // none.
            Assert.True(service.IsExistSubClass("BD_UNIT"));
            Assert.False(service.IsExistSubClass("BD_MATERIAL"));
            // The lookup field on material is what makes BD_UNIT referenced, and the referencing
            // form is listed by id.
            Assert.True(service.IsExistRef("BD_UNIT"));
            Assert.Equal(new[] { "BD_MATERIAL" }, service.GetRefMetaObject("BD_UNIT"));
            Assert.False(service.IsExistRef("BD_MATERIAL"));
        }

        [Fact]
        public void Menu_bar_templates_are_updated_per_element_type()
        {
            // Templates are kept per element type, 100 and 200; the second argument is null in
            // both calls.
            service.UpdateBarItemTmplate(new BarDataManager { BarItems = { new BarItem { Key = "tbSave", Caption = "Save" }, new BarItem { Key = "tbAudit", Caption = "Audit" } } }, null, 100);
            service.UpdateBarItemTmplate(new BarDataManager { BarItems = { new BarItem { Key = "tbNew" } } }, null, 200);

            // The items keep their given order, and updating type 200 left type 100's items
            // unchanged.
            Assert.Equal(new[] { "tbSave", "tbAudit" }, service.GetMenuTemplates(100).BarItems.Select(b => b.Key));
            Assert.Equal("tbNew", service.GetMenuTemplates(200).BarItems.Single().Key);
        }

        [Fact]
        public void Forms_are_published_to_the_console_menu_and_taken_off_it()
        {
            // The user locale id is set to 2052, the same as the localised sub-function row below,
            // so the sub-function name is read from that row.
            session.Context.UserLocale = new System.Globalization.CultureInfo(2052);
            // Two forms with no fields, both matching the SAL_ prefix used by the publish list
            // query.
            SaveForm("SAL_ORDER");
            SaveForm("SAL_QUOTE");
            session.Sql("INSERT INTO T_META_CONSOLESUBFUNC VALUES ('S1')", "INSERT INTO T_META_CONSOLESUBFUNC_L VALUES ('S1', 2052, 'Sales')");

            // Publishes only the order form, under sub-function S1 with menu name Order.
            service.PublishFormMenu(new List<MenuPublishInfo> { new MenuPublishInfo { FormId = "SAL_ORDER", FormName = "Order", SubFuncId = "S1" } });

            // The publish list covers each form whose id starts with SAL_ and flags which ones are
            // published.
            Assert.Equal(new[] { "SAL_ORDER:True", "SAL_QUOTE:False" }, service.GetMenuPublishList("SAL_").Select(p => p.FormId + ":" + p.IsPublished));
            Assert.Equal("Sales", service.GetSubFuncList().Single().Name);
            // The console detail entry shows the FormName given at publish time.
            Assert.Equal("Order", service.GetConsoleDetailFunc("S1").Single().Name);
            // Unpublishing needs only the FormId; afterwards S1 has no detail entries.
            service.UnPublishFormMenu(new List<MenuPublishInfo> { new MenuPublishInfo { FormId = "SAL_ORDER" } });
            Assert.Empty(service.GetConsoleDetailFunc("S1"));
        }

        [Fact]
        public void Filter_metadata_validation_types_conversions_and_image_keys()
        {
            FormMetadata form = SaveForm("SAL_ORDER", "Number:FBILLNO", "Status:FSTATUS");
            // Giving Status the field type ComboSource and saving again makes the filter metadata
            // leave it out, so only Number is listed.
            form.BusinessInfo.Entities[0].Fields[1].FieldType = "ComboSource";
            service.Save(form);
            session.Sql("INSERT INTO T_META_VALIDATIONTYPE VALUES ('V1', 'Required')");
            // One default conversion rule from SAL_ORDER to SAL_OUT, saved through the conversion
            // service with its other two arguments null.
            new ConvertService(session.KDContext).SaveRules(new List<ConvertRuleMetaData>
            {
                new ConvertRuleMetaData { Id = "R1", SourceFormId = "SAL_ORDER", TargetFormId = "SAL_OUT", IsDefault = true }
            }, null, null);
            // An empty logo.png under testimages in the application base directory; only the
            // file's presence matters for the image key list.
            string images = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "testimages");
            Directory.CreateDirectory(images);
            File.WriteAllText(Path.Combine(images, "logo.png"), "");

            Assert.Equal(new[] { "Number" }, service.GetFilterMetaData("SAL_ORDER").Fields.Select(f => f.Key));
            Assert.Equal("Required", service.GetFormValidationTypes().Single().Name);
            // The flow id for the source and target pair is the rule's id, R1.
            Assert.Equal("R1", service.GetConvertFlowID("SAL_ORDER", "SAL_OUT"));
            Assert.Equal("R1", service.GetConvertRules("SAL_ORDER", "SAL_OUT").Single().Id);
            // Asking which bills can be drawn into SAL_OUT returns the rule's source form.
            Assert.Equal("SAL_ORDER", service.GetConvertBills(FormOperationEnum.Draw, "SAL_OUT").Single().FormId);
            // The image key list is expected to contain logo for the file written above.
            Assert.Contains("logo", service.GetWebServerImageKeyList());
        }
    }
}
