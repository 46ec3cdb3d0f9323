// The workspace commands name the domain's item and manager namespaces by their last part
// (Items.Scenes.Data.SceneData, Managers.Focus).
global using Items = Elvoro.AppDomain.Workspace.Items;
global using Managers = Elvoro.AppDomain.Workspace.Managers;
