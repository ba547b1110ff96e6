// Stand-in for the native zalsafen runtime and the controllers behind it; it is not the real
// library. It simulates the controllers that the text file named by ZALSAFEN_SIM describes, behind
// the calls that src/native.cs declares, and exports the sim_* operator calls through which tests
// and runs act as the plant. The README describes the file and the calls.
#include <algorithm>
#include <chrono>
#include <cstdint>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <fstream>
#include <functional>
#include <map>
#include <mutex>
#include <sstream>
#include <string>
#include <thread>
#include <vector>

#define EXPORT extern "C" __attribute__((visibility("default")))

typedef unsigned char byte;
struct signal_data { byte server; uint16_t handle; double value; int64_t ftime; };
struct signal_info { int32_t type; uint32_t signo, unit; double value, dflt_val, min_val, max_val; };
typedef void (*dev_create_cb)(const byte *server, const char *devname, int isfixed, uint32_t status);
typedef void (*par_change_cb)(const byte *server, const char *devname, uint32_t parno, double value, int64_t ftime);
typedef void (*sig_change_cb)(const signal_data *records, uint32_t count);
typedef void (*mcast_cb)(const byte *server, int data_sz, void *cookie);
typedef void (*device_list_cb)(const char *name, int fxdev, uint32_t status, void *cookie);
typedef void (*signal_list_cb)(const char *name, signal_info *info, void *cookie);
typedef void (*unit_list_cb)(uint32_t code, const char *text, int type, void *cookie);
typedef void (*conn_list_cb)(const char *connection, const char *device, uint32_t signo, void *cookie);

namespace {

typedef std::chrono::steady_clock Clock;
typedef std::vector<std::function<void()>> Events;
enum { SIGNAL, PARAM, RO_PARAM };
enum { STARTED = 1, COMPLETED, CANCELLED };
const char *const refused = "false returned";
const char *const not_found = "cmd not found";

struct Value { std::string name; signal_info info{}; bool ranged = false, subscribed = false; };
struct Link { std::string connection, device; uint32_t signo; };
struct Curve { int index; float min_x, max_x; std::vector<float> points; };
struct Device {
  std::string name;
  int ms = 0;
  std::vector<Value> values;
  std::vector<Link> links;
  std::vector<Curve> curves;
  uint16_t handle = 0;
  int reported = -1;  // the status last reported with dev_create
  Value *value(uint32_t signo) {
    for (Value &v : values) if (v.info.signo == signo) return &v;
    return nullptr;
  }
  Curve *curve(int index) {
    for (Curve &c : curves) if (c.index == index) return &c;
    return nullptr;
  }
};
struct Argument { std::string name; float min, max, dflt; };
struct Calibrator { uint32_t id; std::string name; std::vector<std::string> devices; std::vector<Argument> args; };
struct Run { const Calibrator *cal; int step, percent; bool cancel; Clock::time_point next; };
struct Port { std::string name, network, address; };
struct Module { std::string name; uint16_t version[4]; };

struct Node {
  std::string address, port;  // port: the port of the parent (of the client, for a controller)
  Node *parent = nullptr;     // the controller of a child node
  byte id = 0;                // the root id of a connected controller, the connection id of a child
  bool connected = false, online = true;
  std::vector<Port> ports;
  std::vector<Module> modules;
  std::vector<Node *> children;
  int config_ms = 0;
  Clock::time_point since;
  std::map<int, std::string> paths;
  std::vector<Device> devices;
  std::vector<Calibrator> calibrators;
  std::map<std::string, Run> runs;             // by device
  std::map<std::string, std::string> reports;  // by calibrator id and device
};

struct Unit { uint32_t code; int type; std::string text; };
struct Subscription { int code; mcast_cb cb; byte *buffer; int size; void *cookie; };

struct Sim {
  std::mutex mutex;                    // the plant's state
  std::recursive_mutex mcast_mutex;    // the subscriptions, and the buffer they share
  Node client;
  std::vector<Node *> controllers;
  std::vector<Unit> units;
  std::vector<Subscription> subscriptions;
  dev_create_cb dev_create = nullptr;
  par_change_cb par_change = nullptr;
  sig_change_cb sig_change = nullptr;
  int next_root = 1;
  uint16_t next_handle = 0;
};

struct Out {
  std::string data;
  template <class T> Out &put(T value) { data.append((const char *)&value, sizeof value); return *this; }
  Out &s(const std::string &text) { data.append(text.c_str(), text.size() + 1); return *this; }
};

// Reads a request's arguments as make_request passes them: numbers by value, the rest by address.
struct Request {
  const char *fmt;
  const intptr_t *args;
  size_t i = 0;
  bool ok = true;
  bool next(char c) { return (ok = ok && fmt[i] == c); }
  intptr_t num(char c) { return next(c) ? args[i++] : 0; }
  float f() { return next('f') ? *(const float *)args[i++] : 0; }
  std::string s() { return next('s') ? std::string((const char *)args[i++]) : std::string(); }
  bool end() const { return ok && !fmt[i]; }
};

const char *error(const std::string &text) {
  thread_local std::string last;
  last = text;
  return last.c_str();
}

int64_t filetime_now() {
  auto us = std::chrono::duration_cast<std::chrono::microseconds>(std::chrono::system_clock::now().time_since_epoch());
  return us.count() * 10 + 116444736000000000LL;
}

long elapsed(const Node *n) {
  return (long)std::chrono::duration_cast<std::chrono::milliseconds>(Clock::now() - n->since).count();
}

bool reachable(const Node *n) { return n->online && (!n->parent || n->parent->online); }

std::vector<byte> path_of(const Sim &s, const Node *n) {
  if (n == &s.client) return {0};
  if (!n->parent) return {n->id, 0};
  return {n->parent->id, n->id, 0};
}

Node *find(Sim &s, const byte *path) {
  if (!path || !path[0]) return &s.client;
  for (Node *c : s.controllers)
    if (c->connected && c->id == path[0]) {
      if (!path[1]) return c;
      for (Node *child : c->children)
        if (child->id == path[1] && !path[2]) return child;
    }
  return nullptr;
}

Node *by_address(Sim &s, const char *address) {
  for (Node *c : s.controllers)
    if (c->connected) {
      if (c->address == address) return c;
      for (Node *child : c->children)
        if (child->address == address) return child;
    }
  return nullptr;
}

Device *device(Node *n, const std::string &name) {
  if (n)
    for (Device &d : n->devices)
      if (d.name == name && elapsed(n) >= d.ms) return &d;
  return nullptr;
}

// A node that answers, and its visible device of that name.
Device *reached_device(Sim &s, const byte *path, const char *name, Node **owner) {
  *owner = find(s, path);
  return *owner && reachable(*owner) ? device(*owner, name) : nullptr;
}

// A connected controller and its children.
std::vector<Node *> tree_of(Sim &s, byte root_id) {
  for (Node *c : s.controllers)
    if (c->connected && c->id == root_id) {
      std::vector<Node *> tree = {c};
      tree.insert(tree.end(), c->children.begin(), c->children.end());
      return tree;
    }
  return {};
}

std::vector<Node *> clients_of(Sim &s, Node *n) {
  if (n != &s.client) return n->children;
  std::vector<Node *> clients;
  for (Node *c : s.controllers)
    if (c->connected) clients.push_back(c);
  return clients;
}

std::function<void()> multicast(Sim &s, int code, const Node *n, const std::string &data) {
  std::vector<byte> path = path_of(s, n);
  return [&s, code, path, data] {
    std::lock_guard<std::recursive_mutex> lock(s.mcast_mutex);
    std::vector<Subscription> subscriptions = s.subscriptions;
    for (const Subscription &sub : subscriptions)
      if (sub.code == code && (int)data.size() <= sub.size) {
        memcpy(sub.buffer, data.data(), data.size());
        sub.cb(path.data(), (int)data.size(), sub.cookie);
      }
  };
}

// A signal's change goes to its subscribers, a parameter's as a parameter change.
std::function<void()> set_value(Sim &s, Node *n, Device &d, Value &v, double value, int64_t ftime) {
  v.info.value = value;
  if (v.info.type != SIGNAL) {
    std::vector<byte> path = path_of(s, n);
    std::string name = d.name;
    uint32_t signo = v.info.signo;
    return [&s, path, name, signo, value, ftime] {
      if (s.par_change) s.par_change(path.data(), name.c_str(), signo, value, ftime);
    };
  }
  signal_data record = {(n->parent ? n->parent : n)->id, (uint16_t)(d.handle + v.info.signo), value, ftime};
  bool subscribed = v.subscribed && d.handle;
  return [&s, record, subscribed] {
    if (subscribed && s.sig_change) s.sig_change(&record, 1);
  };
}

void restart(Node *n) {
  n->since = Clock::now();
  n->runs.clear();
  for (Device &d : n->devices) {
    d.reported = -1;
    for (Value &v : d.values) v.subscribed = false;
  }
}

std::string calibrator_control(Node *n, Request &r, Out &out) {
  intptr_t sub = r.num('b');
  if (sub == 0) {
    if (!r.end()) return refused;
    for (const Calibrator &cal : n->calibrators)
      for (const std::string &dev : cal.devices) out.put(cal.id).s(cal.name).s(dev);
    return "";
  }
  if (sub == 4) {
    std::string dev = r.s();
    auto run = n->runs.find(dev);
    if (!r.end() || run == n->runs.end() || run->second.cancel) return refused;
    run->second.cancel = true;
    return "";
  }
  uint32_t id = (uint32_t)r.num('u');
  std::string dev = r.s();
  const Calibrator *cal = nullptr;
  for (const Calibrator &c : n->calibrators)
    if (c.id == id && std::count(c.devices.begin(), c.devices.end(), dev)) cal = &c;
  if (!cal) return refused;
  std::string key = std::to_string(id) + " " + dev;
  if (sub == 1 && r.end()) {
    for (const Argument &a : cal->args) out.s(a.name).put(a.min).put(a.max).put(a.dflt);
    return "";
  }
  if (sub == 3 && r.end()) {
    out.s(n->reports[key]);
    return "";
  }
  std::vector<float> values;
  while (sub == 2 && r.ok && r.fmt[r.i]) values.push_back(r.f());
  if (sub != 2 || !r.end() || values.size() != cal->args.size() || n->runs.count(dev)) return refused;
  for (size_t i = 0; i < values.size(); i++)
    if (values[i] < cal->args[i].min || values[i] > cal->args[i].max) return refused;
  n->reports[key].clear();
  n->runs[dev] = Run{cal, 0, 0, false, Clock::now()};
  return "";
}

std::string command(Sim &s, Node *n, int code, Request &r, Out &out) {
  std::vector<Node *> clients = clients_of(s, n);
  switch (code) {
  case 255:  // modules
    if (r.num('b') != 0 || !r.end()) return refused;
    for (const Module &m : n->modules)
      out.put(m.version[0]).put(m.version[1]).put(m.version[2]).put(m.version[3]).s(m.name);
    return "";
  case 256: {  // ports, with their clients
    intptr_t with_clients = r.num('i');
    if (!r.end()) return refused;
    for (const Port &p : n->ports) {
      bool any = false;
      for (const Node *c : clients)
        if (with_clients && c->port == p.name) {
          out.s(p.network).s(p.name).s(p.address).s(c->address);
          any = true;
        }
      if (!any) out.s(p.network).s(p.name).s(p.address).s("");
    }
    return "";
  }
  case 257:  // clients
    if (!r.end()) return refused;
    for (const Node *c : clients) out.put(c->id).s(c->port).s(c->address).put<int32_t>(c->online);
    return "";
  }
  if (n == &s.client) return not_found;
  switch (code) {
  case 258: {  // configuration
    if (!r.end()) return refused;
    long ms = elapsed(n);
    bool loaded = ms >= n->config_ms;
    out.put<int32_t>(loaded).put<byte>(loaded ? 100 : ms * 100 / n->config_ms);
    return "";
  }
  case 259: {  // file path
    int type = (int)r.num('b');
    if (!r.end() || !n->paths.count(type)) return refused;
    out.s(n->paths[type]);
    return "";
  }
  case 260:
    return calibrator_control(n, r, out);
  case 261: {  // XY curves
    intptr_t sub = r.num('b');
    if (sub == 2 && r.end()) {
      for (const Device &d : n->devices)
        if (!d.curves.empty() && elapsed(n) >= d.ms) {
          byte idx_max = 0, mask = 0;
          for (const Curve &c : d.curves) {
            idx_max = std::max(idx_max, (byte)(c.index + 1));
            mask |= 1 << c.index;
          }
          out.put(idx_max).put(mask).s(d.name);
        }
      return "";
    }
    Device *d = device(n, r.s());
    Curve *c = d ? d->curve((int)r.num('b')) : nullptr;
    if (sub != 3 || !r.end() || !c) return refused;
    out.put(c->min_x).put(c->max_x);
    for (float p : c->points) out.put(p);
    return "";
  }
  }
  return not_found;
}

// Devices appear, configurations load and calibrations step as time passes.
void tick(Sim &s, Node *n, Events &events) {
  if (!reachable(n)) return;
  long ms = elapsed(n);
  int loaded = ms >= n->config_ms ? 1 : 0;
  for (Device &d : n->devices)
    if (ms >= d.ms && d.reported != loaded) {
      d.reported = loaded;
      std::vector<byte> path = path_of(s, n);
      std::string name = d.name;
      int isfixed = d.ms == 0;
      events.push_back([&s, path, name, isfixed, loaded] {
        if (s.dev_create) s.dev_create(path.data(), name.c_str(), isfixed, loaded);
      });
    }
  for (auto it = n->runs.begin(); it != n->runs.end();) {
    Run &run = it->second;
    if (!run.cancel && Clock::now() < run.next) {
      ++it;
      continue;
    }
    int status = STARTED;
    std::string text;
    if (run.cancel) {
      status = CANCELLED;
      text = "cancelled at " + std::to_string(run.percent) + "%\n";
    } else if (run.step == 0) {
      text = run.cal->name + " started on " + it->first + "\n";
    } else if (run.step <= 4) {
      run.percent = run.step * 25;
      text = "step " + std::to_string(run.step) + ": " + std::to_string(run.percent) + "%\n";
    } else {
      status = COMPLETED;
      text = run.cal->name + " completed on " + it->first + "\n";
    }
    n->reports[std::to_string(run.cal->id) + " " + it->first] += text;
    Out out;
    out.put(run.cal->id).s(it->first).put<byte>(status).put((float)run.percent).s(text);
    events.push_back(multicast(s, 2, n, out.data));
    run.step++;
    run.next = Clock::now() + std::chrono::milliseconds(100);
    it = status == STARTED ? std::next(it) : n->runs.erase(it);
  }
}

void tick_loop(Sim *s) {
  for (;;) {
    std::this_thread::sleep_for(std::chrono::milliseconds(10));
    Events events;
    {
      std::lock_guard<std::mutex> lock(s->mutex);
      for (Node *c : s->controllers)
        if (c->connected) {
          tick(*s, c, events);
          for (Node *child : c->children) tick(*s, child, events);
        }
    }
    for (const auto &event : events) event();
  }
}

void load(Sim &s, const char *file) {
  std::ifstream in(file ? file : "");
  if (!in) {
    fprintf(stderr, "zalsafen stand-in: no simulation file (ZALSAFEN_SIM=%s)\n", file ? file : "");
    return;
  }
  Node *node = &s.client, *controller = nullptr;
  Device *dev = nullptr;
  std::string line;
  while (std::getline(in, line)) {
    std::istringstream words(line.substr(0, line.find('#')));
    std::string kind, word;
    if (!(words >> kind)) continue;
    if (kind == "port") {
      Port p;
      words >> p.name >> p.network >> p.address;
      node->ports.push_back(p);
    } else if (kind == "module") {
      Module m;
      words >> m.name >> m.version[0] >> m.version[1] >> m.version[2] >> m.version[3];
      node->modules.push_back(m);
    } else if (kind == "controller") {
      controller = node = new Node;
      words >> node->address >> node->port;
      s.controllers.push_back(node);
    } else if (kind == "node" && controller) {
      int id;
      node = new Node;
      words >> id >> node->port >> node->address >> word;
      node->id = (byte)id;
      node->online = word != "offline";
      node->parent = controller;
      controller->children.push_back(node);
    } else if (kind == "config") {
      words >> node->config_ms;
    } else if (kind == "path") {
      int type;
      words >> type;
      words >> node->paths[type];
    } else if (kind == "unit") {
      Unit u;
      words >> u.code >> word >> u.text;
      u.type = word == "bool" ? 0 : word == "long" ? 1 : 2;
      s.units.push_back(u);
    } else if (kind == "device") {
      node->devices.push_back(Device());
      dev = &node->devices.back();
      words >> dev->name >> dev->ms;
    } else if (kind == "value" && dev) {
      Value v;
      words >> v.name >> v.info.signo >> word >> v.info.unit >> v.info.value;
      v.info.type = word == "signal" ? SIGNAL : word == "param" ? PARAM : RO_PARAM;
      v.ranged = (bool)(words >> v.info.min_val >> v.info.max_val >> v.info.dflt_val);
      if (!v.ranged) v.info.dflt_val = v.info.value;
      dev->values.push_back(v);
    } else if (kind == "link" && dev) {
      Link l;
      words >> l.connection >> l.device >> l.signo;
      dev->links.push_back(l);
    } else if (kind == "curve" && dev) {
      Curve c;
      float point;
      words >> c.index >> c.min_x >> c.max_x;
      while (words >> point) c.points.push_back(point);
      dev->curves.push_back(c);
    } else if (kind == "calibrator") {
      Calibrator c;
      words >> c.id >> c.name;
      while (words >> word) c.devices.push_back(word);
      node->calibrators.push_back(c);
    } else if (kind == "argument") {
      uint32_t id;
      Argument a;
      words >> id >> a.name >> a.min >> a.max >> a.dflt;
      for (Calibrator &c : node->calibrators)
        if (c.id == id) c.args.push_back(a);
    } else {
      fprintf(stderr, "zalsafen stand-in: %s: line not understood: %s\n", file, line.c_str());
    }
  }
}

// Made once and never freed: the tick thread runs until the process ends.
Sim &sim() {
  static Sim *s = [] {
    Sim *made = new Sim;
    load(*made, getenv("ZALSAFEN_SIM"));
    std::thread(tick_loop, made).detach();
    return made;
  }();
  return *s;
}

template <class F> int act(const char *address, F action) {
  Sim &s = sim();
  std::function<void()> event;
  {
    std::lock_guard<std::mutex> lock(s.mutex);
    Node *n = by_address(s, address ? address : "");
    if (!n || !(event = action(s, n))) return 0;
  }
  event();
  return 1;
}

}  // namespace

EXPORT int zalsafen_ips_initialize(dev_create_cb dev_create, par_change_cb par_change, sig_change_cb sig_change) {
  Sim &s = sim();
  std::lock_guard<std::mutex> lock(s.mutex);
  s.dev_create = dev_create;
  s.par_change = par_change;
  s.sig_change = sig_change;
  return 1;
}

EXPORT const char *zalsafen_connect(const char *address, byte *root_id) {
  Sim &s = sim();
  std::lock_guard<std::mutex> lock(s.mutex);
  for (Node *c : s.controllers)
    if (address && c->address == address) {
      if (!c->connected) {
        if (s.next_root > 254) return error("no root id left");
        c->id = (byte)s.next_root++;
        c->connected = c->online = true;
        restart(c);
        for (Node *child : c->children) restart(child);
      }
      *root_id = c->id;
      return nullptr;
    }
  return error(std::string("no controller at ") + (address ? address : ""));
}

EXPORT const char *zalsafen_disconnect(const byte *node) {
  Sim &s = sim();
  std::lock_guard<std::mutex> lock(s.mutex);
  Node *n = find(s, node);
  if (!n || n == &s.client || n->parent) return error("not a connected controller");
  n->connected = false;
  restart(n);
  for (Node *child : n->children) restart(child);
  return nullptr;
}

// The reply is packed in the command's own format; the caller checks it against its shape.
EXPORT const char *zalsafen_execute(const byte *node, int code, const char *fmt, const intptr_t *args,
                                    const char *rsp_fmt, void *rsp, int *rsp_len) {
  Sim &s = sim();
  Out out;
  std::string result;
  {
    std::lock_guard<std::mutex> lock(s.mutex);
    Node *n = find(s, node);
    if (!n || !reachable(n)) return error("node not connected");
    Request r = {fmt ? fmt : "", args};
    result = command(s, n, code, r, out);
  }
  if (!result.empty()) return error(result);
  if (rsp && rsp_len) {
    if ((int)out.data.size() > *rsp_len) return error("response larger than the buffer");
    memcpy(rsp, out.data.data(), out.data.size());
    *rsp_len = (int)out.data.size();
  }
  (void)rsp_fmt;
  return nullptr;
}

EXPORT void zalsafen_misc_mcast_subscribe(int code, const char *fmt, mcast_cb cb, void *buffer, int size, void *cookie) {
  Sim &s = sim();
  std::lock_guard<std::recursive_mutex> lock(s.mcast_mutex);
  s.subscriptions.push_back({code, cb, (byte *)buffer, size, cookie});
  (void)fmt;
}

EXPORT const char *zalsafen_device_list(const byte *node, device_list_cb cb, void *cookie) {
  Sim &s = sim();
  std::lock_guard<std::mutex> lock(s.mutex);
  Node *n = find(s, node);
  if (!n || !reachable(n)) return error("node not connected");
  for (const Device &d : n->devices)
    if (elapsed(n) >= d.ms) cb(d.name.c_str(), d.ms == 0, elapsed(n) >= n->config_ms ? 1 : 0, cookie);
  return nullptr;
}

EXPORT const char *zalsafen_signal_list(const byte *node, const char *devname, signal_list_cb cb, void *cookie) {
  Sim &s = sim();
  std::lock_guard<std::mutex> lock(s.mutex);
  Node *n;
  Device *d = reached_device(s, node, devname, &n);
  if (!d) return error("no such device");
  for (const Value &v : d->values) {
    signal_info info = v.info;
    cb(v.name.c_str(), &info, cookie);
  }
  return nullptr;
}

EXPORT void zalsafen_unit_list(unit_list_cb cb, void *cookie) {
  Sim &s = sim();
  std::lock_guard<std::mutex> lock(s.mutex);
  for (const Unit &u : s.units) cb(u.code, u.text.c_str(), u.type, cookie);
}

EXPORT const char *zalsafen_read_signal(const byte *node, const char *devname, uint32_t signo, double *value) {
  Sim &s = sim();
  std::lock_guard<std::mutex> lock(s.mutex);
  Node *n;
  Device *d = reached_device(s, node, devname, &n);
  Value *v = d ? d->value(signo) : nullptr;
  if (!v) return error("no such value");
  *value = v->info.value;
  return nullptr;
}

// Refuses read-only parameters and parameter values outside min..max.
EXPORT int zalsafen_write_signal(const byte *node, const char *devname, uint32_t signo, double *value, const int64_t *ftime) {
  Sim &s = sim();
  std::function<void()> event;
  {
    std::lock_guard<std::mutex> lock(s.mutex);
    Node *n;
    Device *d = reached_device(s, node, devname, &n);
    Value *v = d ? d->value(signo) : nullptr;
    if (!v || v->info.type == RO_PARAM ||
        (v->info.type == PARAM && v->ranged && (*value < v->info.min_val || *value > v->info.max_val)))
      return 0;
    event = set_value(s, n, *d, *v, *value, ftime ? *ftime : filetime_now());
  }
  event();
  return 1;
}

EXPORT uint16_t zalsafen_find_or_create_device(byte server, const char *devpath) {
  Sim &s = sim();
  std::lock_guard<std::mutex> lock(s.mutex);
  for (Node *n : tree_of(s, server))
    if (Device *d = device(n, devpath)) {
      if (!d->handle) d->handle = s.next_handle += 256;
      return d->handle;
    }
  return 0;
}

EXPORT const char *zalsafen_conn_list(const byte *node, const char *devname, conn_list_cb cb, void *cookie) {
  Sim &s = sim();
  std::lock_guard<std::mutex> lock(s.mutex);
  Node *n;
  Device *d = reached_device(s, node, devname, &n);
  if (!d) return error("no such device");
  for (const Link &l : d->links) cb(l.connection.c_str(), l.device.c_str(), l.signo, cookie);
  return nullptr;
}

EXPORT const char *zalsafen_signal_subscribe(byte server, uint16_t device, uint32_t signal, int subscribe) {
  Sim &s = sim();
  std::lock_guard<std::mutex> lock(s.mutex);
  for (Node *n : tree_of(s, server))
    for (Device &d : n->devices)
      if (device && d.handle == device) {
        Value *v = d.value(signal);
        if (!v) return error("no such signal");
        v->subscribed = subscribe != 0;
        return nullptr;
      }
  return error("no such device handle");
}

EXPORT int sim_set_value(const char *node, const char *devname, uint32_t signo, double value) {
  return act(node, [&](Sim &s, Node *n) -> std::function<void()> {
    Device *d = device(n, devname ? devname : "");
    Value *v = d ? d->value(signo) : nullptr;
    if (!v) return nullptr;
    return set_value(s, n, *d, *v, value, filetime_now());
  });
}

EXPORT int sim_set_curve(const char *node, const char *devname, int index, float min_x, float max_x, const float *points, int count) {
  return act(node, [&](Sim &s, Node *n) -> std::function<void()> {
    Device *d = device(n, devname ? devname : "");
    Curve *c = d ? d->curve(index) : nullptr;
    if (!c) return nullptr;
    c->min_x = min_x;
    c->max_x = max_x;
    c->points.assign(points, points + count);
    Out out;
    out.s(d->name).put((byte)index).put(min_x).put(max_x);
    for (float p : c->points) out.put(p);
    return multicast(s, 0, n, out.data);
  });
}

EXPORT int sim_set_points(const char *node, const char *devname, int index, const float *points, int count) {
  return act(node, [&](Sim &s, Node *n) -> std::function<void()> {
    Device *d = device(n, devname ? devname : "");
    Curve *c = d ? d->curve(index) : nullptr;
    if (!c) return nullptr;
    c->points.assign(points, points + count);
    Out out;
    out.s(d->name).put((byte)index);
    for (float p : c->points) out.put(p);
    return multicast(s, 1, n, out.data);
  });
}

EXPORT int sim_log(const char *node, int severity, const char *text) {
  return act(node, [&](Sim &s, Node *n) { return multicast(s, 3, n, Out().put((byte)severity).s(text ? text : "").data); });
}

EXPORT int sim_elog(const char *node, uint32_t number, const char *text) {
  return act(node, [&](Sim &s, Node *n) { return multicast(s, 4, n, Out().put(number).s(text ? text : "").data); });
}

// The node's connected flag in its parent's client list; coming back, it connects anew.
EXPORT int sim_set_online(const char *node, int online) {
  return act(node, [&](Sim &s, Node *n) {
    n->online = online != 0;
    if (online) restart(n);
    return multicast(s, 5, n, Out().put((byte)(online != 0)).data);
  });
}
