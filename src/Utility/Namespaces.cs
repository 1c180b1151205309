// Namespaces that files name in a using directive but take nothing from. Obriren.Entity.Sprite.Monster
// is left out: a namespace Obriren.Entity.Sprite would hide UnityEngine.Sprite in every Obriren.Entity
// file.

namespace Obriren.Common { }

namespace Obriren.Data { }

namespace Obriren.Definitions { }

namespace Obriren.RPC { }

namespace Obriren.Network.MessageQueue { }

namespace Obriren.Network.MessageQueue.Implementations { }

namespace Obriren.Network.RpcData { }

namespace Obriren.Entity.Skill { }

namespace Obriren.Entity.EntityBehaviours { }

namespace Obriren.Entity.Monster.Boss { }

namespace Obriren.Entity.Player.Status { }

namespace Obriren.Entity.Actions.Manager { }

namespace Obriren.Entity.Actions.Manager.Events { }

namespace Obriren.Items.Display { }

namespace Utility.Attributes { }

namespace Localization { }
